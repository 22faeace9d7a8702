/*
 * Maps users to the operations the current user may perform on them. Also records a
 * forgotten-password request by storing an encrypted reset secret together with its date.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersOperations(IEnumerable<ServerUser> users,
        int currentUserId,
        CancellationToken cancellationToken)
    {
        // The authentication type and the license state are read once and shared by every user in
        // the call.
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(
            new UserAllowedOperationsBuilder(
                authenticationType,
                currentUserId,
                isUserCountBelowLicenseLimit
            )
        );

        // The dictionary is keyed by UserId; ToDictionary throws if two users share an id.
        return users.ToDictionary(a => a.UserId, a => usersOperationBuilder.For(a));
    }

    public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ForgetPasswordAsync");
        // Both the reset secret and the reset date are required.
        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null)
        {
            throw new ArgumentException("ForgetPassword arguments are missing.");
        }

        var qualifier = UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey);
        var users = await _userDatabase.GetAsync(qualifier, cancellationToken).ConfigureAwait(false);
        var user = users.SingleOrDefault();
        // A user whose LockSecret is non-empty gets no reset. The caller then receives null, the
        // same as for a missing user.
        if (user == null || !string.IsNullOrEmpty(user.LockSecret))
        {
            return null!;
        }

        // The secret is stored encrypted; ResetPasswordAsync later decrypts it and compares it
        // with the supplied one.
        var changedUser = user.ForgetPassword(
            TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret),
            manicTimeUser.PasswordResetDate.Value);

        return await _userDatabase.SaveAsync(changedUser, cancellationToken).ConfigureAwait(false);
    }
}
