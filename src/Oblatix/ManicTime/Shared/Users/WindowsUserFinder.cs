using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Shared.Users
{
	/// <summary>
	/// Looks users up in the Windows directory of a domain.
	/// </summary>
	public interface IWindowsUserFinder
	{
		ServerUser? Find(string domain, string username);

		string[] GetAllMatchingUsernames(string domain, string username);
	}

	/// <summary>
	/// The directory through System.DirectoryServices.AccountManagement, which works on Windows only.
	/// </summary>
	[SupportedOSPlatform("windows")]
	public class WindowsUserFinder : IWindowsUserFinder
	{
		public ServerUser? Find(string domain, string username)
		{
			using var context = new PrincipalContext(ContextType.Domain, domain);
			using var principal = UserPrincipal.FindByIdentity(context, username);
			return principal == null
				? null
				: new ServerUser(principal.SamAccountName, null, new Server.Security.TokenGenerator())
				{
					UserType = UserType.Windows,
					UserKey = principal.Sid.ToString(),
					FullName = principal.DisplayName,
					Email = principal.EmailAddress,
					IsEnabled = principal.Enabled ?? true,
				};
		}

		/// <summary>
		/// The directory's usernames that begin with the username, such as "bob" and "bob (1)".
		/// </summary>
		public string[] GetAllMatchingUsernames(string domain, string username)
		{
			using var context = new PrincipalContext(ContextType.Domain, domain);
			using var searcher = new PrincipalSearcher(new UserPrincipal(context) { SamAccountName = username + "*" });
			return searcher.FindAll().Select(a => a.SamAccountName).ToArray();
		}
	}
}
