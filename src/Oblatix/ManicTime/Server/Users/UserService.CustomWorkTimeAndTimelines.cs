/*
 * Removes a user's per-user data: their custom work-time entries kept in global app settings, and
 * each timeline they own. Work time goes through a settings updater that is disposed after use and
 * committed only when entries were removed; timelines are deleted one at a time through the
 * timeline service.
 */
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private async Task DeleteUserCustomWorkTimeAsync(int userId, CancellationToken cancellationToken)
    {
        IGlobalAppSettingsSnapshot snapshot = _globalAppSettings.GetSnapshot(null, verifyShared: false);
        IGlobalAppSettingsUpdater updater;
        // The global-scope updater is used unless authentication is OpenIdConnect with
        // multitenancy enabled; only then does the default updater apply.
        if (snapshot.AuthenticationType() != "OpenIdConnect" || !snapshot.MultitenancyEnabled())
        {
            updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        }
        else
        {
            updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
        }

        using (updater)
        {
            List<CustomWorkTimeSettings> customWorkTimeList = updater.GetWorkTimeCustomWorkTime();
            {
                // ToArray fixes the matches as a snapshot before they are removed from the list
                // they came from.
                CustomWorkTimeSettings[] userCustomWorkTime =
                    customWorkTimeList.Where(item => item.UserId == userId).ToArray();

                // A user with no entries causes no write and no commit.
                if (userCustomWorkTime.Any())
                {
                    customWorkTimeList.RemoveRange(userCustomWorkTime);
                    updater.SetWorkTimeCustomWorkTime(customWorkTimeList);
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        IEnumerable<Timeline> timelines = (await _timelineService.GetTimelinesAsync(cancellationToken)
                                                                 .ConfigureAwait(false)).Where(x => x.OwnerUserId == userId);
        foreach (Timeline timeline in timelines)
        {
            // Each deletion is tagged "DeleteUser"; an exception stops the loop, leaving later
            // timelines undeleted.
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", cancellationToken: cancellationToken)
                                  .ConfigureAwait(false);
        }
    }
}
