using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings
{
	/// <summary>
	/// Whether clients take screenshots, the folder and storage provider they are kept in (the
	/// defaults when null), and for how many days they are kept when old ones are deleted.
	/// </summary>
	public record ScreenshotsSettings(bool Enabled, string? Dir, string? ProviderName, int? KeepDays, bool DeleteOlder);

	public static class ScreenshotsSettingsExtensions
	{
		public const string Key = "screenshots";

		public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot) =>
			snapshot.Get<ScreenshotsSettings>(Key) ?? new ScreenshotsSettings(false, null, null, null, false);

		public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings settings) => updater.Set(Key, settings);
	}
}
