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

        user = user.UserType switch
        {
            "ManicTime" => user.Update(email, user.Name, email),
            "Windows" => user.Update(user.Username, user.DisplayName, user.UserKey, email),
            _ => throw new UserNotFoundException()
        };

        if (user.Password != null)
        {
            user = user.ResetPasswordHard(user.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
        }

        await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);

        _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        using var progress = Profiler.Task("UserService.CreateUserAsync");

        var user = (ManicTimeUser)manicTimeUser;

        if (string.IsNullOrEmpty(user.LockSecret)
            || string.IsNullOrEmpty(user.Username)
            || !user.ValidateEmail())
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }
        
        var encryptedSecret = TripleDesCipher.Encrypt(user.LockSecret!);

        var serverUser = ServerUser.CreateNew("ManicTime",
                                              user.UserKey,
                                              user.Username,
                                              user.DisplayName,
                                              null,
                                              null,
                                              null,
                                              null,
                                              encryptedSecret,
                                              1,
                                              null);

        var isBelowUserLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        if (!isBelowUserLimit)
        {
            serverUser = serverUser.Archive();
        }

        return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> UpdatePasswordAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        var isUserManageable = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserManageable));

        return usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
    }

    public async Task<ServerUser?> ArchiveUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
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
