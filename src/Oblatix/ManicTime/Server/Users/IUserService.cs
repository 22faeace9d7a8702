/*
 * Declares the server's user operations: finding or creating users from user sources, locking,
 * password-reset flows, e-mail and mail-error changes, archiving, duplicate-name cleanup and
 * permission checks. The implementations shown here look a user up by type and key or by id, build
 * a changed copy through a ServerUser method, and save it. They return the saved user, or null
 * when no user matches. The two members marked for Windows may only be called on that platform,
 * while RenameDuplicateUsernames is declared separately without that mark.
 */
using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    bool CanEditUsers { get; }
    Task DeleteAsync(int userId, CancellationToken cancellationToken);
    Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken);
    Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken);
    [SupportedOSPlatform("windows")]
    Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken);
    [SupportedOSPlatform("windows")]
    Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken);
    Task RenameDuplicateUsernames(CancellationToken cancellationToken);
    IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null);
    Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken);
    Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken);
    Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken);
    Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken);
    Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken);
    Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken);
    Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Throws ArgumentException when the reset secret or the reset date is missing. Returns null
    /// when no user matches or the user's LockSecret is non-empty.
    /// </summary>
    Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);
    /// <summary>
    /// Succeeds only when the supplied reset secret equals the stored one after decryption;
    /// otherwise it returns null.
    /// </summary>
    Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);
    /// <summary>
    /// Sets a new password without checking any reset secret.
    /// </summary>
    Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);
    Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken);
    Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken);
    Task<ServerUser?> ArchiveUserAsync(ServerUser serverUser, CancellationToken cancellationToken);
    Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken);
    /// <summary>
    /// Clears pending resets that are more than one day old.
    /// </summary>
    Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken);
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersOperations(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken);
    /// <summary>
    /// Changes nothing; it reports whether the current user may perform serverUserOperation on
    /// user.
    /// </summary>
    Task<bool> UpdatePasswordAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken);
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
    Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default);
}
