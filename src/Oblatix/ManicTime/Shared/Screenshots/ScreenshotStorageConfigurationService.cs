namespace Oblatix.ManicTime.Shared.Screenshots
{
	public static class ScreenshotStorageConfigurationService
	{
		/// <summary>
		/// Where screenshots are kept when settings name no other place.
		/// </summary>
		public static string DefaultProviderName { get; set; } = "LocalDisk";
	}
}
