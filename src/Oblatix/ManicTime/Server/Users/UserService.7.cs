using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.LockUserAsync"))
			{
				var manicTimeUser = (ManicTimeUser)user;
				if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
				{
					throw new ArgumentException("LockUser arguments are missing.");
				}

				var existingUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
				if (existingUser == null)
				{
					return null;
				}

				var lockedUser = existingUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret));
				return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.RemoveAllDeletedUserReferences"))
			{
				var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
				foreach (var user in users.Where(u => u.Deleted))
				{
					await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
				}
			}
		}

		public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync"))
			{
				var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
				var usersWithExpiredPasswordResets = users.Where(a => a.PasswordResetSecret != null && a.PasswordResetDate.HasValue && _timeProvider.GetUtcDateTimeNow(System.DateTimeKind.Utc).Subtract(a.PasswordResetDate.Value).TotalDays > 1);
				foreach (var user in usersWithExpiredPasswordResets)
				{
					await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
				}
			}
		}

		public async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.RemoveAllUserReferences"))
			{
				var annualLeaveChanged = false;
				var allowedAllLeaves = await _annualLeaveDatabase.GetAsync(cancellationToken).ConfigureAwait(false);
				foreach (var allowedLeave in allowedAllLeaves)
				{
					var updatedAllowedLeave = allowedLeave.RemoveUserOrUnknown(user);
					if (updatedAllowedLeave != allowedLeave)
					{
						await _annualLeaveDatabase.SaveAsync(updatedAllowedLeave, cancellationToken).ConfigureAwait(false);
						annualLeaveChanged = true;
					}
				}

				if (annualLeaveChanged)
				{
					await _annualLeaveDatabase.UpdateVisibleAnnualLeaveAsync(cancellationToken);
				}

				var assignmentUpdater = await _assignmentsDatabase.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);
				var teams = await _teamDatabase.GetAsync(TeamDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
				var updatedAssignmentUpdater = assignmentUpdater.Remove(user);
				await _assignmentsDatabase.SetUpdaterAsync(updatedAssignmentUpdater, cancellationToken).ConfigureAwait(false);
				foreach (var team in teams)
				{
					var updated = team.RemoveUser(user);
					if (updated != team)
					{
						await _teamDatabase.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
					}
				}

				var globalAppSettingsUpdater = await _globalAppSettingsDatabase.GetAsync(cancellationToken).ConfigureAwait(false);
				if (globalAppSettingsUpdater.Settings.ManicTimeTrackingChartPage.ManicTimeUsers.Contains(user))
				{
					var updatedManicTimeTrackingChartPage = globalAppSettingsUpdater.Settings.ManicTimeTrackingChartPage
						.RemoveUser(user);
					await _globalAppSettingsDatabase.UpdateAsync(
							u => u
								.ChangeSettings(s => s.ChangeManicTimeTrackingChartPage(updatedManicTimeTrackingChartPage)),
							cancellationToken)
						.ConfigureAwait(false);
				}
			}
		}
	}
}
