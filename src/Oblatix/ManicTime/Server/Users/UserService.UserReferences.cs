/*
 * Removes everything the server stores for one user, then deletes the user record itself. The
 * first block runs inside a user context scope for that user. It clears timelines, server roles,
 * leaves, notifications and the leave documents holding a time-in-lieu item created for the user.
 * With multitenancy enabled, it also wipes tenant-wide leave types, tag combination lists and all
 * assignments. After that scope ends, it strips the user from teams and deletes custom work time,
 * screenshots and user-scoped settings. In single-tenant mode it then deletes assignments that
 * belong to that user alone.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Screenshots;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.CompensationLeaves.Storage;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings.Email;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Teams;
namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task();

        // The calls in this block run while a context for this user is active, with no
        // authorization token set. The steps after the block run once the scope is disposed.
        using (_userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId))))
        {
            await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
            await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
            await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

            // Only replacement and compensation leaves with a time-in-lieu item created for this
            // user are matched this way; a document without compensation data counts as no match.
            var annualLeaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                .Where(x => (x.DocumentType == DocumentType.Replacement || x.DocumentType == DocumentType.CompensationLeave) && 
                                                                              
                            (x.CompensationLeaveData?.Items.Any(y => y.Type == CompensationLeaveItemType.TimeInLieu && y.CreatedForUser == user.UserId) ?? false))
                .ToArray();

            foreach (var annualLeave in annualLeaves)
            {
                // Each delete passes CancellationToken.None, so once the matching documents are
                // found, deleting them is not stopped by a cancellation request.
                await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);
            }

            // These tenant-wide deletions are not filtered by user: every leave type, tag
            // combination list and assignment in the tenant is removed.
            if (_multitenancySettings.Enabled)
            {
                await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                using (assignmentUpdater)
                {
                    assignmentUpdater.DeleteAll();
                    await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var team in teams)
        {
            // Only teams that list the user are saved again, using the team returned by
            // RemoveMember.
            if (team.Members.Any(x => x.UserId == user.UserId))
            {
                await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        await DeleteUserCustomWorkTimeAsync(user.UserId, cancellationToken).ConfigureAwait(false);

        await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

        {
            // The updater is limited to the "User" scope keyed by this user's id. Every root key
            // is deleted and email report garbage for the user is collected. Nothing is persisted
            // until CommitAsync.
            using var globalSettingsUpdater =
                await _globalAppSettings
                    .GetUpdaterAsync([new SettingsScope("User", user.UserId.ToString())], null, cancellationToken).ConfigureAwait(false);
            var allRootKeys = globalSettingsUpdater.GetAllRootKeys();
            foreach (var key in allRootKeys)
            {
                globalSettingsUpdater.Delete(key);
            }

            globalSettingsUpdater.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);

            await globalSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        if (!_multitenancySettings.Enabled)
        {
            var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
            using (assignmentUpdater)
            {
                // An assignment whose UserIds is exactly this user is deleted. One shared with
                // another user, such as UserIds of this user plus one other, has a length of 2 and
                // is kept.
                assignmentUpdater.DeleteRange(x => x.Users.UserIds.Length == 1 && x.Users.UserIds[0] == user.UserId);
                await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        // The user record is removed only after every earlier step finishes. If any step throws,
        // the user remains stored.
        await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
    }
}
