/*
 * Sets a new password without any reset secret and records a mail error for a user. Each method
 * loads one stored user, checks it, and saves a changed copy. The file also holds a fixed-time
 * comparison of lock secrets that follows the same rules as SecretsEqual.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    [SuppressMessage("Performance", "CA1861:Avoid constant arrays as arguments", Justification = "Using constant array in SingleOrDefault call is clearer than declaring temp variable.")]
    public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ResetPasswordHardAsync", null);

        // All three values are required, and an empty string counts as missing. Unlike
        // ResetPasswordAsync, no reset secret is checked.
        if (string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }

        // SingleOrDefault returns null when nothing matches and throws when several users match.
        var storedUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

        if (storedUser == null)
        {
            return null;
        }

        // The password is hashed, and the token and the cookie secret are encrypted before they
        // are stored.
        var newPasswordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

        var userWithNewPassword = storedUser.ResetPasswordHard(newPasswordHash, token, cookieSecret);

        return await _userDatabase.SaveAsync(userWithNewPassword, cancellationToken).ConfigureAwait(false);
    }

    [SuppressMessage("Performance", "CA1861:Avoid constant arrays as arguments", Justification = "Using constant array in SingleOrDefault call is clearer than declaring temp variable.")]
    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.SetMailErrorAsync", null);

        // The user is looked up by id, unlike the other methods, which look up by type and key.
        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

        if (user == null)
        {
            throw new ArgumentException($"User with id {userId} could not be found.");
        }

        // The checks run in a fixed order: missing user, then user type, then lock secret. Only a
        // ManicTime user with a non-empty LockSecret gets past them.
        if (user.UserType != "ManicTime")
        {
            throw new InvalidOperationException("Invalid user type");
        }

        if (string.IsNullOrEmpty(user.LockSecret))
        {
            throw new InvalidOperationException("Invalid user active status.");
        }

        // A null mailError is passed through unchanged.
        var userWithError = user.SetMailError(mailError);
        await _userDatabase.SaveAsync(userWithError, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Nulls are equal only to each other. Otherwise the UTF-8 bytes are compared with
    /// FixedTimeEquals, and different lengths give false.
    /// </summary>
    private static bool LockSecretsMatch(string? storedSecret, string? suppliedSecret)
    {
        if (storedSecret == null || suppliedSecret == null)
        {
            return storedSecret == suppliedSecret;
        }

        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(storedSecret), Encoding.UTF8.GetBytes(suppliedSecret));
    }
}
