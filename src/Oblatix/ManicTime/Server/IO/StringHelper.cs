namespace Oblatix.ManicTime.Server.IO
{
	public static class StringHelper
	{
		/// <summary>
		/// "DOMAIN\name" gives "DOMAIN;name"; a name without a domain gives null.
		/// </summary>
		public static string? GetWindowsUsernameAndGroups(string username)
		{
			var parts = username.Split('\\');
			return parts.Length == 2 ? parts[0] + ";" + parts[1] : null;
		}
	}
}
