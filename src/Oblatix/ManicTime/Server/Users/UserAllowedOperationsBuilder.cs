using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// What the current user may do with a user. Deleted users allow nothing; archived users allow
/// only usage reports while the licence has no seat free; passwords and locks are the server's
/// own sign-in's, for its own users.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserManageable)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        if (user.Deleted)
            return operations;

        operations.Add(ServerUserOperation.ReportUsage);
        if (user.Archived && !isUserManageable)
            return operations;

        var isCurrentUser = user.UserId == currentUserId;
        operations.Add(ServerUserOperation.EditUser);
        if (!isCurrentUser)
            operations.Add(ServerUserOperation.DeleteUser);

        if (authenticationType == UserType.ManicTime && user.UserType == UserType.ManicTime)
        {
            operations.Add(isCurrentUser ? ServerUserOperation.ChangePassword : ServerUserOperation.ResetPassword);
            if (!isCurrentUser)
                operations.Add(user.LockSecret == null ? ServerUserOperation.LockUser : ServerUserOperation.UnlockUser);
        }

        return operations;
    }
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    public IReadOnlySet<ServerUserOperation> For(ServerUser user) => userAllowedOperationsBuilder.Build(user);

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => For(user);
}
