/*
 * Changes a user's e-mail, answers whether an operation on a user is allowed, and deactivates a
 * user for archiving. Each change reads the stored user, builds a changed copy and saves it.
 */
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        using var progress = Profiler.Task("UserService.ChangeUserEmailAsync");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
        var user = users.SingleOrDefault();

        if (user == null)
        {
            throw new NotFoundException($"User with id {userId} could not be found.");
        }

        // For ManicTime users the e-mail becomes the username and the key as well. Windows users
        // keep their username and key, and the e-mail is passed as the last argument. Any other
        // user type throws UserNotFoundException.
        user = user.UserType switch
        {
            "ManicTime" => user.Update(email, user.DisplayName, email),
            "Windows" => user.Update(user.Username, user.DisplayName, user.UserKey, email),
            _ => throw new UserNotFoundException()
        };

        // When a password exists, its hash is kept, but the token and the cookie secret are
        // replaced by newly generated encrypted values.
        if (user.Password != null)
        {
            user = user.ResetPasswordHard(user.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
        }

        // Uses CancellationToken.None, so cancellation cannot stop the save once the changes are
        // built.
        await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);

        _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
    }

    public async Task<bool> UpdatePasswordAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        // Whether the user count is below the license limit feeds into which operations are
        // allowed.
        var isUserManageable = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserManageable));

        return usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
    }

    public async Task<ServerUser?> ArchiveUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // The stored record found by type and key is what gets deactivated, not the object passed
        // in. The result is null when nothing matches, and SingleOrDefault throws when several
        // users match.
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
        var user = users.SingleOrDefault();

        if (user == null)
        {
            return null;
        }

        user = user.Deactivate();

        return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }
}
