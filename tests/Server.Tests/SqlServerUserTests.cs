/*
 * Runs the SQL Server user queries against a TdsServer on a local port, built from Schema.sql with
 * its data in a temporary file. xUnit creates a new instance for each test, so the constructor
 * builds a fresh database and a TestServer whose settings point at it. Dispose tears both down and
 * deletes the folder. Rows are inserted with plain SQL through ExecuteAsync and then read through
 * IUserService.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;
using SqlServer;
using Xunit;

namespace Server.Tests;

/// <summary>
/// The user statements that run on SQL Server, against the stand-in started in this process.
/// </summary>
public sealed class SqlServerUserTests : IDisposable
{
	/// <summary>
	/// The path is relative to the test output folder and climbs five levels into the source tree,
	/// so it depends on the build output layout.
	/// </summary>
	private static readonly string Schema = Path.Combine(AppContext.BaseDirectory, "../../../../../src/Oblatix/ManicTime/Server/Database/SqlServer/Schema.sql");
	private readonly string _dir = Directory.CreateTempSubdirectory("sqlserver-tests").FullName;
	private readonly TdsServer _sqlServer;
	private readonly TestServer _server;
	private readonly IUserService _users;
	private readonly string _connectionString;

	public SqlServerUserTests()
	{
		// Port 0 is passed, and the actual port is read back from Port for the connection string.
		_sqlServer = new TdsServer(0, Path.Combine(_dir, "SqlServer.db"), Schema);
		_connectionString = $"Server=127.0.0.1,{_sqlServer.Port};User ID=sa;Password=x;Encrypt=False";
		_server = new TestServer(new { sqlServer = new { connectionString = _connectionString } });
		_users = _server.CreateContainer().GetRequiredService<IUserService>();
	}

	public void Dispose()
	{
		_server.Dispose();
		_sqlServer.Dispose();
		Directory.Delete(_dir, true);
	}

	private Task ExecuteAsync(string sql, params (string Name, object? Value)[] parameters) =>
		SqlCommandHelper.ExecuteNonQueryAsync(_connectionString, sql, parameters.Select(a => new SqlParameter(a.Name, a.Value ?? DBNull.Value)), default);

	/// <summary>
	/// Users 1 to 4 (the last deleted) and their operation rows, as the identity column numbers them.
	/// </summary>
	private async Task<ServerUser[]> CreateUsersAsync(params (string Name, string[] Operations)[] users)
	{
		var created = new List<ServerUser>();
		foreach (var (name, operations) in users)
		{
			await ExecuteAsync("insert into dbo.Users (UserType, UserKey, Username, Password, PasswordResetDate, Deleted) values (@UserType, @UserKey, @Username, @Password, @PasswordResetDate, @Deleted)",
				("@UserType", UserType.ManicTime), ("@UserKey", name), ("@Username", name), ("@Password", "secret"), ("@PasswordResetDate", new DateTime(2026, 1, 2, 3, 4, 5)), ("@Deleted", created.Count == 3));
			// Both values are taken before Add. The id is therefore the new list size, which
			// matches the identity values 1 to 4 in a fresh table. The fourth user, added when
			// three exist, is marked deleted both here and in its row. The insert below reuses
			// that id.
			created.Add(new ServerUser(name, created.Count + 1, new TokenGenerator()) { Deleted = created.Count == 3 });
			foreach (var operation in operations)
			{
				await ExecuteAsync("insert into dbo.UserOperations (UserId, Text) values (@UserId, @Text)", ("@UserId", created.Count), ("@Text", operation));
			}
		}
		return created.ToArray();
	}

	[Fact]
	public async Task DeactivateAndAllowedOperationsRunOnSqlServer()
	{
		var users = await CreateUsersAsync(("ann", ["EditUser", "deleteuser", "NoSuchOperation"]), ("bob", ["ReportUsage"]), ("carl", []), ("dan", ["EditUser"]));
		var (ann, carl, dan) = (users[0], users[2], users[3]);

		// Deactivation clears the password but keeps the other row fields and reports Deleted as
		// false.
		var deactivated = await _users.DeactivateAsync(ann, default);
		Assert.Equal((1, "ann", UserType.ManicTime, "ann", false, new DateTime(2026, 1, 2, 3, 4, 5)), (deactivated.UserId, deactivated.Username, deactivated.UserType, deactivated.UserKey, deactivated.Deleted, deactivated.PasswordResetDate!.Value));
		Assert.Null(deactivated.Password);

		var operations = await _users.GetAllowedOperationsAsync(users, 0);
		// Only users 1 and 2 have entries. The unknown text is skipped and names match regardless
		// of case. The user with no rows and the deleted user are both left out.
		Assert.Equal([1, 2], operations.Keys.Order());
		Assert.Equal([ServerUserOperation.EditUser, ServerUserOperation.DeleteUser], operations[1].Order());
		Assert.Equal([ServerUserOperation.ReportUsage], operations[2]);
		Assert.Empty(await _users.GetAllowedOperationsAsync([], 0));

		Assert.True(await _users.CheckAllowedOperationsAsync(ann, 0, ServerUserOperation.DeleteUser));
		Assert.False(await _users.CheckAllowedOperationsAsync(ann, 0, ServerUserOperation.ReportUsage));
		Assert.False(await _users.CheckAllowedOperationsAsync(carl, 0, ServerUserOperation.EditUser));
		// The deleted user is refused even though its EditUser row exists.
		Assert.False(await _users.CheckAllowedOperationsAsync(dan, 0, ServerUserOperation.EditUser));
	}

	[Fact]
	public async Task ExclusiveOperationsLimitOtherUsersRowsButNotTheCurrentUsers()
	{
		var users = await CreateUsersAsync(("ann", ["EditUser", "DeleteUser"]), ("bob", ["DeleteUser", "LockUser"]));
		// With EditUser listed as exclusive and user 2 current, user 1 keeps only EditUser, while
		// the current user keeps all of its operations.
		await ExecuteAsync("insert into dbo.ExclusiveOperations (Text) values (@Text)", ("@Text", "EditUser"));

		var operations = await _users.GetAllowedOperationsAsync(users, currentUserId: 2);
		Assert.Equal([ServerUserOperation.EditUser], operations[1]);
		Assert.Equal([ServerUserOperation.DeleteUser, ServerUserOperation.LockUser], operations[2].Order());
		Assert.True(await _users.CheckAllowedOperationsAsync(users[0], 2, ServerUserOperation.EditUser));
		Assert.False(await _users.CheckAllowedOperationsAsync(users[0], 2, ServerUserOperation.DeleteUser));
		Assert.True(await _users.CheckAllowedOperationsAsync(users[1], 2, ServerUserOperation.LockUser));

		// Database errors come back as SqlException, carrying the error text.
		var error = await Assert.ThrowsAsync<SqlException>(() => ExecuteAsync("select * from dbo.Missing"));
		Assert.Contains("no such table: Missing", error.Message);
	}
}
