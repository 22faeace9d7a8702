using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.ActiveDirectory
{
	/// <summary>
	/// Access to the Windows directory; registered on Windows only.
	/// </summary>
	public interface IActiveDirectoryApi
	{
	}

	[SupportedOSPlatform("windows")]
	public class WindowsActiveDirectoryApi : IActiveDirectoryApi
	{
	}
}
