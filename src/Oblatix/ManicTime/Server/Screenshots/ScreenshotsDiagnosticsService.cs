/*
 * Deletes screenshots on the local disk, where each user's screenshots sit in a folder named by
 * the user id inside the configured screenshots folder. Folders can be deleted for one user, or
 * for every folder name that does not match a current user id.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Screenshots
{
	/// <summary>
	/// Screenshots on the local disk: one folder a user, named by user id, in the screenshots folder.
	/// </summary>
	public class ScreenshotsDiagnosticsService
	{
		private readonly GlobalAppSettings _appSettings;
		private readonly IUserDatabase _userDatabase;

		public ScreenshotsDiagnosticsService(GlobalAppSettings appSettings, IUserDatabase userDatabase)
		{
			_appSettings = appSettings;
			_userDatabase = userDatabase;
		}

		public Task DeleteScreenshotsByUserIdAsync(int userId, CancellationToken cancellationToken) => DeleteScreenshotsForUserAsync(userId.ToString(), cancellationToken);

		public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
		{
			// The screenshots folder is read from a new snapshot on every call. A missing user
			// folder is not an error, and an existing one is deleted with everything inside it.
			var userDir = new DirectoryInfo(Path.Combine(_appSettings.GetSnapshot().ScreenshotsDir(), userId));
			if (userDir.Exists)
			{
				userDir.Delete(true);
			}
			return Task.CompletedTask;
		}

		public async Task DeleteScreenshotsOnMissingUsersAsync(CancellationToken cancellationToken)
		{
			// Ids become strings so they can be compared with folder names.
			var userIds = (await _userDatabase.GetUserIdsAsync(cancellationToken).ConfigureAwait(false)).Select(a => a.ToString()).ToHashSet();
			var screenshotsDir = new DirectoryInfo(_appSettings.GetSnapshot().ScreenshotsDir());
			foreach (var userDir in screenshotsDir.Exists ? screenshotsDir.GetDirectories() : [])
			{
				// Every folder whose name is not a current user id is deleted, including ones not
				// named by a number. With ids {1, 2} and folders "1", "3" and "tmp", folders "3"
				// and "tmp" are deleted. A missing screenshots folder means nothing is deleted.
				if (!userIds.Contains(userDir.Name))
				{
					await DeleteScreenshotsForUserAsync(userDir.Name, cancellationToken).ConfigureAwait(false);
				}
			}
		}
	}
}
