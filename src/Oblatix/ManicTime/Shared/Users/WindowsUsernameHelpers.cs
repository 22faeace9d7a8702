using System;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Users
{
	public static class WindowsUsernameHelpers
	{
		/// <summary>
		/// Trims the username and drops a "DOMAIN\" prefix of the server's own domain.
		/// </summary>
		public static string BuildSanitizedUsername(string username, string domain)
		{
			username = username.Trim();
			var prefix = domain + "\\";
			return username.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? username.Substring(prefix.Length) : username;
		}

		/// <summary>
		/// The sanitized username with control characters replaced, safe to write in a log line or message.
		/// </summary>
		public static string SanitizeUsernameForPublicDisplay(this string? username, string domain) =>
			new(BuildSanitizedUsername(username ?? "", domain).Select(a => char.IsControl(a) ? '_' : a).ToArray());
	}
}
