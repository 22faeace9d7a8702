/*
 * Keeps each user's own weekly hours as one list stored under a single global setting key. Reading
 * never returns null, because a missing value becomes an empty list. Writing replaces the whole
 * list, so changing one user's hours means writing every entry back.
 */
using System.Collections.Generic;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings
{
	/// <summary>
	/// A user's own working hours, in place of the server's.
	/// </summary>
	public record CustomWorkTimeSettings(int UserId, double HoursPerWeek);

	public static class WorkTimeSettingsExtensions
	{
		private const string CustomWorkTimeKey = "workTime.customWorkTime";

		public static List<CustomWorkTimeSettings> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot) =>
			snapshot.Get<List<CustomWorkTimeSettings>>(CustomWorkTimeKey) ?? new();

		public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTimeSettings> customWorkTime) =>
			updater.Set(CustomWorkTimeKey, customWorkTime);
	}
}
