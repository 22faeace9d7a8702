/*
 * Keeps ManicTime user records in SQL Server and works out which operations each user may perform,
 * reading Active Directory where Windows accounts are involved. The directory sync reads a user's
 * row, looks the user up in the domain named by a settings attribute and writes the directory's
 * logon, display name and expiry values back to the same row. The permission code merges two
 * sources: membership of the report group in the directory, which grants ReportUsage, and
 * operation rows stored in the database, filtered by an optional list of exclusive operations.
 * Every method opens its own connection or goes through SqlCommandHelper with the shared
 * connection string, so no connection state is carried between calls.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Data.Common;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Autofac;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Database.SqlServer;
using Oblatix.ManicTime.Server.IO;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.UiHandlers.App.Public.Login.ActiveDirectory;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Primitives;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    [SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // One connection serves both the select and the update that follow.
        await using var connection = await DatabaseExtensions.CreateOpenDatabaseConnectionAsync();
        await using var command = new SqlCommand(
            CommandStringHelper.Users.UpdateUserByUserId, connection);

        // Check if DisplayName is overridden.
        bool displayNameOverride = false;
        // The reader is disposed at the end of this block so the same connection is free when the
        // update command runs later.
        using (var selectCommand = new SqlCommand(
                   CommandStringHelper.Users.SelectUserById, connection))
        {
            selectCommand.Parameters.AddWithValue("@UserId", user.UserId);
            using var reader = await selectCommand.ExecuteReaderAsync(cancellationToken);
            // If no row is found, the flag stays false and the directory display name is written.
            if (await reader.ReadAsync(cancellationToken)) displayNameOverride = reader.Read<bool>("DisplayNameOverride");
        }

        // The domain setting is required, and a missing attribute throws before any directory call
        // is made.
        var settings = await AttributeHelper.Settings;
        if (!settings.TryGetValue(AttributeHelper.AttributeNameActiveDirectoryDomain, out var domain))
            throw new InvalidOperationException(
                $"Attribute Not Set {AttributeHelper.AttributeNameActiveDirectoryDomain}");
        using var principalContext = new PrincipalContext(ContextType.Domain, domain);
        // A user the directory does not find is skipped and left unchanged.
        var userPrincipal = UserPrincipal.FindByIdentity(principalContext, user.Username);
        if (userPrincipal == null) return;

        // Shifts the directory time back by the server's current UTC offset. For example, with an
        // offset of +02:00, 7200 seconds are subtracted and 10:00 becomes 08:00.
        var lastLogon = userPrincipal.LastLogon.HasValue
            ? userPrincipal.LastLogon.Value.AddSeconds(-DateTimeOffset.Now.Offset.TotalSeconds)
            : (DateTime?)null;
        var lockoutTime = userPrincipal.AccountLockoutTime.HasValue
            ? userPrincipal.AccountLockoutTime.Value.AddSeconds(-DateTimeOffset.Now.Offset.TotalSeconds)
            : (DateTime?)null;
        // A logon counts only when there is no lockout or the logon is later than the lockout. The
        // same test decides DateLastSeen below.
        if (lastLogon.HasValue &&
            (!lockoutTime.HasValue || lastLogon > lockoutTime))
            _logger.LogInformation(LoggingMessages.Debug.UserLoggedOn(command, [], user));

        // Parameter names come from the Users contract's column references, prefixed with "@".
        command.Parameters.AddWithValue("@" + SqlServerDatabaseContract.Ref(SqlServerDatabaseContract.Users)
            .ColumnRef("Username").ParameterName, user.Username);
        command.Parameters.AddWithValue("@" + SqlServerDatabaseContract.Ref(SqlServerDatabaseContract.Users)
            .ColumnRef("GroupText").ParameterName,
            StringHelper.GetWindowsUsernameAndGroups(user.Username) as object ?? DBNull.Value);
        // When the row's override flag is set, NULL is sent instead of the directory display name.
        command.Parameters.AddWithValue("@" + SqlServerDatabaseContract.Ref(SqlServerDatabaseContract.Users)
            .ColumnRef(nameof(user.DisplayName)).ParameterName,
            displayNameOverride
                ? DBNull.Value
                : userPrincipal.DisplayName as object ?? DBNull.Value);
        // Email is always sent as NULL from this path.
        command.Parameters.AddWithValue("@" + SqlServerDatabaseContract.Ref(SqlServerDatabaseContract.Users)
            .ColumnRef("Email").ParameterName, DBNull.Value);
        // If the logon test fails, NULL is stored, for example when the lockout is later than the
        // last logon.
        command.Parameters.AddWithValue("@" + SqlServerDatabaseContract.Ref(SqlServerDatabaseContract.Users)
            .ColumnRef("DateLastSeen").ParameterName,
            lastLogon.HasValue && (!lockoutTime.HasValue ||
                                   lastLogon > lockoutTime)
                ? lastLogon
                : DBNull.Value);
        // The expiry date gets the same offset shift as the logon and lockout times.
        command.Parameters.AddWithValue("@" + SqlServerDatabaseContract.Ref(SqlServerDatabaseContract.Users)
            .ColumnRef("EndOfContract").ParameterName,
            userPrincipal.AccountExpirationDate.HasValue
                ? userPrincipal.AccountExpirationDate.Value.AddSeconds(-DateTimeOffset.Now.Offset.TotalSeconds)
                : DBNull.Value);
        command.Parameters.AddWithValue("@UserId", user.UserId);

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Clears custom work time and timelines first, each through its own helper, and only then
    /// marks the user row as deleted. The connection opened here is used only by the final command.
    /// </summary>
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await using var connection = await DatabaseExtensions.CreateOpenDatabaseConnectionAsync();
        await DeleteUserCustomWorkTimeAsync(user.UserId, cancellationToken);
        await DeleteUserTimelinesAsync(user.UserId, cancellationToken);

        await using var command = new SqlCommand(
            CommandStringHelper.Users.SetDeletedByUserId, connection);
        command.Parameters.AddWithValue("@UserId", user.UserId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Removes every custom work-time settings row for the given user id.
    /// </summary>
    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        await using var connection = await DatabaseExtensions.CreateOpenDatabaseConnectionAsync();
        await using var command = new SqlCommand(
            CommandStringHelper.CustomWorkWeeks.DeleteWorkTimeSettingsByUserId, connection);
        command.Parameters.AddWithValue("@UserId", userId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Wraps the supplied credentials and secrets in a new ManicTimeUser, with each optional value
    /// defaulting to null.
    /// </summary>
    public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null,
        string? token = null, string? cookieSecret = null, string? lockSecret = null,
        string? passwordResetSecret = null) => new ManicTimeUser
        (username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);

    /// <summary>
    /// Nulls the user's password, then reads the row again so the caller receives the state after
    /// the update.
    /// </summary>
    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        await using var connection = await DatabaseExtensions.CreateOpenDatabaseConnectionAsync();
        await using var command = new SqlCommand(
            CommandStringHelper.PasswordReset.SetPasswordNullByUserId, connection);
        command.Parameters.AddWithValue("@UserId", serverUser.UserId);
        await command.ExecuteNonQueryAsync(cancellationToken);

        // The re-read uses a separate connection, and the null-forgiving operator hides a missing
        // row from the return type.
        return (await SqlCommandHelper.ReadAsync(
            CommandStringHelper.ConnectionString,
            CommandStringHelper.Users.SelectUserById,
            [("@UserId", serverUser.UserId)],
            x => x.ReadUser()))!;
    }

    /// <summary>
    /// Returns a set of operations for each user id. Users who end up with no operation have no
    /// entry at all.
    /// </summary>
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users,
        int currentUserId,
        CancellationToken cancellationToken = default)
    {
        // Sets are created lazily per user id by the local helper below, so both the directory
        // grant and the database rows add to the same set.
        var operationsByUser = new Dictionary<int, HashSet<ServerUserOperation>>();

        HashSet<ServerUserOperation> GetOrAddOperations(int userId)
        {
            if (!operationsByUser.TryGetValue(userId, out var userOperations))
            {
                userOperations = new HashSet<ServerUserOperation>();
                operationsByUser.Add(userId, userOperations);
            }

            return userOperations;
        }

        // Empty input skips every query and returns an empty dictionary.
        if (users.Any())
        {
            var exclusiveOperations = await SqlCommandHelper.ReadAllAsync(
                    CommandStringHelper.ConnectionString,
                    CommandStringHelper.Users.SelectExclusiveOperationsTextOpt,
                    [],
                    reader => reader.Read("Text"))!;
            // A null list means no exclusive filter is applied further down.
            var existingOperations = exclusiveOperations?.ToHashSet();

            // Deleted users are dropped and the rest are grouped by username. Only the first user
            // of each group is used in the directory check.
            var usersByUsername = users.Where(x => !x.Deleted).GroupBy(x => x.Username)
                .ToFrozenDictionary(x => x.Key, x => x.ToArray());
            var settings = await AttributeHelper.Settings;
            // The directory is contacted only when at least one group's first user is a Windows
            // user.
            if (usersByUsername.Values.Any(x => x[0].UserType == "Windows"))
            {
                if (!settings.TryGetValue(AttributeHelper.AttributeNameActiveDirectoryDomain, out var domain))
                    throw new InvalidOperationException(
                        $"Attribute Not Set {AttributeHelper.AttributeNameActiveDirectoryDomain}");
                using var principalContext = new PrincipalContext(ContextType.Domain, domain);
                var groupProgramReport = GroupPrincipal.FindByIdentity(principalContext,
                    ActiveDirectoryLoginHandler.GroupProgramReport);
                if (groupProgramReport is not null)
                {
                    var membersGroupProgramReport = new List<UserPrincipal>();
                    // Passing true expands nested groups, so members of subgroups are included.
                    var recursiveMembers = groupProgramReport.GetMembers(true);
                    foreach (var member in recursiveMembers)
                        if (member is UserPrincipal principal)
                            membersGroupProgramReport.Add(principal);
                    foreach (var principal in membersGroupProgramReport)
                    {
                        // Members without a SID cannot be matched and are skipped.
                        if (principal.Sid is null) continue;

                        var sid = principal.Sid.ToString();
                        // Windows users hold a SID string as their username, compared here without
                        // regard to case.
                        var user = usersByUsername.Values
                            .Select(x => x[0])
                            .FirstOrDefault(x => x.UserType == "Windows" &&
                                                 string.Equals(x.Username, sid, StringComparison.OrdinalIgnoreCase));
                        if (user is not null) GetOrAddOperations(user.UserId).Add(ServerUserOperation.ReportUsage);
                    }
                }
            }

            // Usernames are queried in batches of 1000. For example, 2500 usernames give three
            // queries, at offsets 0, 1000 and 2000.
            var i = 0;
            while (i < usersByUsername.Count)
            {
                var usernames = usersByUsername.Keys.Skip(i).Take(1000);
                var whereText = CommandStringHelper.Users.OperationsByUsernamesWhereText(usernames);
                var operations = await SqlCommandHelper.ReadAllAsync(
                    CommandStringHelper.ConnectionString,
                    CommandStringHelper.Users.OperationsByUsernames(whereText),
                    CommandStringHelper.Users.OperationsByUsernamesParameters(usernames),
                    reader => (UserId: reader.Read<int>("UserId"), Operation: reader.Read("Text")!)
                );
                // A row is kept when there is no exclusive list, when its text is in that list
                // (case-sensitive set lookup), or when it belongs to currentUserId. Text that does
                // not parse case-insensitively as a ServerUserOperation is dropped.
                foreach (var (userId, operation) in operations!)
                    if ((existingOperations is null || existingOperations.Contains(operation) ||
                         userId == currentUserId) &&
                        Enum.TryParse<ServerUserOperation>(operation, true, out var allowedOperation))
                        GetOrAddOperations(userId).Add(allowedOperation);
                i += 1000;
            }
        }

        // Copies into a dictionary typed with IReadOnlySet for the caller.
        var result = new Dictionary<int, IReadOnlySet<ServerUserOperation>>();
        foreach (var (userId, userOperations) in operationsByUser)
            result.Add(userId, userOperations);
        return result;
    }

    /// <summary>
    /// Answers for a single user and operation, using the same two sources as
    /// GetAllowedOperationsAsync.
    /// </summary>
    public async Task<bool> CheckAllowedOperationsAsync(
        ServerUser user,
        int currentUserId,
        ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken = default)
    {
        // A deleted user always gets false.
        var activeUser = user.Deleted ? null : user;
        if (activeUser is not null)
        {
            // The directory is consulted only for ReportUsage on Windows users, looking the user
            // up by SID.
            if (activeUser.UserType == "Windows" && serverUserOperation == ServerUserOperation.ReportUsage)
            {
                var settings = await AttributeHelper.Settings;
                if (!settings.TryGetValue(AttributeHelper.AttributeNameActiveDirectoryDomain, out var domain))
                    throw new InvalidOperationException(
                        $"Attribute Not Set {AttributeHelper.AttributeNameActiveDirectoryDomain}");
                using var principalContext = new PrincipalContext(ContextType.Domain, domain);
                var principal = UserPrincipal.FindByIdentity(principalContext, IdentityType.Sid, activeUser.Username);
                if (principal != null)
                {
                    var groupProgramReport = GroupPrincipal.FindByIdentity(principalContext,
                        ActiveDirectoryLoginHandler.GroupProgramReport);
                    if (groupProgramReport is not null)
                    {
                        var membersGroupProgramReport = new List<UserPrincipal>();
                        var recursiveMembers = groupProgramReport.GetMembers(true);
                        foreach (var member in recursiveMembers)
                            if (member is UserPrincipal principalMember)
                                membersGroupProgramReport.Add(principalMember);
                        // Compares the user's SID with each recursive group member's SID using
                        // exact string equality.
                        var sid = principal.Sid.ToString();
                        var userAsMember = membersGroupProgramReport
                            .FirstOrDefault(principal =>
                                principal.Sid is not null && principal.Sid.ToString().Equals(sid));
                        // Group membership returns true early and skips the database. Otherwise
                        // the code falls through to the stored operations.
                        if (userAsMember is not null) return true;
                    }
                }
            }

            var exclusiveOperations = await SqlCommandHelper.ReadAllAsync(
                    CommandStringHelper.ConnectionString,
                    CommandStringHelper.Users.SelectExclusiveOperationsTextOpt,
                    [],
                    reader => reader.Read("Text"))!;
            var existingOperations = exclusiveOperations?.ToHashSet();

            // Only this user's rows are read, filtered by a single username parameter.
            var operations = await SqlCommandHelper.ReadAllAsync(
                CommandStringHelper.ConnectionString,
                CommandStringHelper.Users.OperationsByUsernames("Username = @Username"),
                [("@Username", activeUser.Username)],
                reader => (UserId: reader.Read<int>("UserId"), Operation: reader.Read("Text")!)
            );
            // Applies the same exclusive-list filter as the batch method, then matches the
            // requested operation name without regard to case.
            foreach (var (userId, operation) in operations!)
                if ((existingOperations is null || existingOperations.Contains(operation) ||
                     userId == currentUserId) &&
                    string.Equals(operation, serverUserOperation.ToString(), StringComparison.OrdinalIgnoreCase))
                    return true;
        }

        // Reached for deleted users and whenever neither the directory nor any stored row grants
        // the operation.
        return false;
    }
}
