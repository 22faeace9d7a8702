/*
 * Keeps the record of sent e-mail reports as one settings array holding one entry per user and
 * send time.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.AppSettings.Email
{
	public record EmailReportEntry(int UserId, DateTime SentUtcTime);

	public static class EmailReportSettingsExtensions
	{
		private const string SentReportsKey = "emailReports.sent";

		/// <summary>
		/// Drops the user's sent e-mail report entries, and every entry older than 30 days.
		/// </summary>
		public static void CollectUserEmailReportGarbage(this IGlobalAppSettingsUpdater updater, int userId, ILogger logger, TimeProvider timeProvider)
		{
			var entries = updater.Get<EmailReportEntry[]>(SentReportsKey) ?? [];
			// Example: if now is day 31 at noon, the cutoff is day 1 at noon, and an entry at
			// exactly the cutoff is kept.
			var staleBefore = timeProvider.GetUtcNow().UtcDateTime.AddDays(-30);
			var kept = entries.Where(a => a.UserId != userId && a.SentUtcTime >= staleBefore).ToArray();
			// The array is written, and the removal logged, only when something was removed.
			if (kept.Length != entries.Length)
			{
				updater.Set(SentReportsKey, kept);
				logger.LogInformation("Removed {Count} e-mail report entries", entries.Length - kept.Length);
			}
		}
	}
}
