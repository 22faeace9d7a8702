using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.Cache;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Licensing;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.GetOrCreateUserAsync");
        // The lock is keyed by user type and key, so concurrent calls for the same source cannot
        // both miss the lookup and create a duplicate user; different users are not serialized.
        using var __ = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);

        var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);

        var found = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);

        var serverUser = found.SingleOrDefault();
        if (serverUser == null)
        {
            // ManicTime users are never created here; a missing one is an error.
            if (userSource.GetType() == typeof(ManicTimeUser))
            {
                throw new UserNotFoundException();
            }
            using var timing = Profiler.Task("CreateUser");
            var details = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
            serverUser = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", details?.Name ?? "", details?.Email);
            // The count is taken before saving, so it excludes the new user; archived users do not
            // count.
            if (await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false) == false)
            {
                serverUser = serverUser.Archive();
            }
            serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
            return new GetOrCreateUserResult(serverUser, false);
        }
        // Update username if changed
        if (serverUser.Username != (userSource.Username ?? ""))
        {
            // Only the username is refreshed from the source; name and key keep their stored
            // values.
            serverUser = await _userDatabase.SaveAsync(serverUser.Update(userSource.Username ?? "", serverUser.Name, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
        }
        return new GetOrCreateUserResult(serverUser, true);
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.GetOrCreateUsersAsync");
        var list = new List<ServerUser>();
        // Users are processed one at a time, and an exception stops the batch after earlier users
        // were already saved.
        foreach (var user in userSources)
        {
            var result = await GetOrCreateUserAsync(user, cancellationToken).ConfigureAwait(false);
            list.Add(result.ServerUser);
        }
        return list.ToArray();
    }

    private async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
    {
        LicenseInfo? licenseInfo = _licenseReader.ReadLicense();
        var userHashesBeforeAdding = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
        var users = userHashesBeforeAdding.Length;
        // With no license, or a license without a user limit, the limit is 1, so only the first
        // active user fits; at limit 5 with 5 active users, 5 < 5 is false and the new user is
        // archived.
        var within = users < (licenseInfo?.Limits.MaximumNumberOfUsers).GetValueOrDefault(1);
        return within;
    }
}
