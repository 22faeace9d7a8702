using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Host.WindowsService
{
	public static class WindowsServiceHelper
	{
		public static string ServiceName { get; private set; } = "Server";

		/// <summary>
		/// Takes the Windows service's name from settings, where one is set.
		/// </summary>
		public static void Initialize(GlobalAppSettings appSettings)
		{
			ServiceName = appSettings.GetSnapshot().Get<string>("windowsService.name") ?? ServiceName;
		}
	}
}
