/*
 * Typed reads of named global settings, each with a default. The folders nest: logs and
 * screenshots sit under the data folder, which sits under the application's base directory.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings
{
	/// <summary>
	/// Named settings. Relative folders are taken from the folder the server runs from.
	/// </summary>
	public static class GlobalAppSettingsExtensions
	{
		/// <summary>
		/// Path.Combine returns the second path unchanged when it is rooted, so an absolute dataDir
		/// is used as is, while the default gives the base directory plus Data.
		/// </summary>
		public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) =>
			Path.Combine(AppContext.BaseDirectory, snapshot.Get<string>("dataDir") ?? "Data");

		public static string LogsDir(this IGlobalAppSettingsSnapshot snapshot) =>
			Path.Combine(snapshot.DataDir(), snapshot.Get<string>("logsDir") ?? "Logs");

		public static string ScreenshotsDir(this IGlobalAppSettingsSnapshot snapshot) =>
			Path.Combine(snapshot.DataDir(), snapshot.Get<string>("screenshots.dir") ?? "Screenshots");

		/// <summary>
		/// This is not an extension method because it has no this parameter, so it must be called
		/// through the class name.
		/// </summary>
		public static void SetScreenshotsEnabled(IGlobalAppSettingsUpdater updater, bool enabled) => updater.Set("screenshots.enabled", enabled);

		public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<DateTime?>("minActivityDate");

		/// <summary>
		/// When the setting is missing, the type counts as ManicTime; UserService compares the
		/// value against "Windows".
		/// </summary>
		public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("authenticationType") ?? "ManicTime";

		public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("multitenancy.enabled");

		public static JObject? GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<JObject>("clientSettings");
	}
}
