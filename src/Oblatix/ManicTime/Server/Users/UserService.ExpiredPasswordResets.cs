/*
 * Clears password resets older than one day: it reads every user and saves each expired user back
 * one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync"))
			{
				var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
				// A reset counts as expired when both the secret and the date are set and more
				// than one day (TotalDays > 1) has passed by the time provider's UTC now. For
				// example, a reset 25 hours old is cleared and one 23 hours old stays.
				var usersWithExpiredPasswordResets = users.Where(a => a.PasswordResetSecret != null && a.PasswordResetDate.HasValue && _timeProvider.GetUtcDateTimeNow(System.DateTimeKind.Utc).Subtract(a.PasswordResetDate.Value).TotalDays > 1);
				foreach (var user in usersWithExpiredPasswordResets)
				{
					await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
				}
			}
		}
	}
}
