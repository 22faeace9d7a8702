/*
 * Tests the user service end to end against a fresh TestServer: creating and finding users,
 * locking, password reset flows, email and mail-error rules, primary teams, allowed operations,
 * cleanup of expired resets and duplicate usernames, and deleting users along with the data that
 * refers to them. Users are mostly made through CreateUserSource, while Secrets builds a
 * ManicTimeUser carrying plaintext password, token, cookie and reset values, so the tests can
 * check what the service stores in encrypted or hashed form. Cleanup tests seed documents of
 * several collections for one user, plus another user or an unknown id, then assert that only the
 * targeted user's data was removed or detached.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.CompensationLeaves.Storage;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public sealed class UserTests : IDisposable
{
	private readonly TestServer _server = new();
	private readonly IServiceProvider _services;
	private readonly IUserService _users;
	private readonly DocumentDatabase _documents;

	public UserTests()
	{
		_services = _server.CreateContainer();
		_users = _services.GetRequiredService<IUserService>();
		_documents = _services.GetRequiredService<DocumentDatabase>();
	}

	public void Dispose() => _server.Dispose();

	private Task<ServerUser> CreateAsync(string username) => _users.CreateUserAsync(_users.CreateUserSource(username), default);

	/// <summary>
	/// Token and cookie are always "token" and "cookie"; the password defaults to "new password",
	/// and the lock and reset secrets and reset date are given per test.
	/// </summary>
	private static ManicTimeUser Secrets(string username, string? password = "new password", string? lockSecret = null, string? resetSecret = null, DateTime? resetDate = null) =>
		new(username, null, password, "token", "cookie", lockSecret, resetSecret) { PasswordResetDate = resetDate };

	[Fact]
	public async Task GetOrCreateCreatesOnceFindsByNameOrIdAndReturnsErrors()
	{
		// The second call with the same name must find the user created by the first rather than
		// make another.
		var created = (await _users.GetOrCreateUserAsync(_users.CreateUserSource("ann@example.com"), default)).User!;
		var found = (await _users.GetOrCreateUserAsync(_users.CreateUserSource("ann@example.com"), default)).User!;
		Assert.Equal(created.UserId, found.UserId);

		// When a UserId is given it wins over the name: the stored user is returned even though
		// the name passed is different.
		var byId = (await _users.GetOrCreateUserAsync(new ManicTimeUser("other", null, null, null, null, null, null) { UserId = created.UserId }, default)).User!;
		Assert.Equal("ann@example.com", byId.Username);
		// An id that matches no user makes a new user with that exact id.
		var recreated = (await _users.GetOrCreateUserAsync(new ManicTimeUser("bob", null, null, null, null, null, null) { UserId = 42 }, default)).User!;
		Assert.Equal(42, recreated.UserId);

		// A blank username is reported through an error code on the result instead of an
		// exception.
		var invalid = await _users.GetOrCreateUserAsync(_users.CreateUserSource(" "), default);
		Assert.Null(invalid.User);
		Assert.Equal("GetOrCreateUserFailed", invalid.Error!.Code);
		// The batch version leaves out sources that fail, here the empty name, and returns only
		// the users it could get or create.
		var all = await _users.GetOrCreateUsersAsync([_users.CreateUserSource("carl"), _users.CreateUserSource("")], default);
		Assert.Equal("carl", Assert.Single(all).Username);
	}

	[Fact]
	public async Task LockAndUnlock()
	{
		await CreateAsync("ann");
		// Locking sets a lock secret and raises the failed-access count to the maximum.
		var locked = (await _users.LockUserAsync(_users.CreateUserSource("ann"), default))!;
		Assert.NotNull(locked.LockSecret);
		Assert.Equal(ServerUser.MaxAccessFailedCount, locked.AccessFailedCount);

		var unlocked = (await _users.UnlockUserAsync(_users.CreateUserSource("ann"), default))!;
		Assert.Null(unlocked.LockSecret);
		Assert.Equal(0, unlocked.AccessFailedCount);
		// Locking a user that does not exist returns null instead of throwing.
		Assert.Null(await _users.LockUserAsync(_users.CreateUserSource("nobody"), default));
	}

	[Fact]
	public async Task ForgetResetAndHardResetPasswords()
	{
		await CreateAsync("ann");
		// The reset secret is stored encrypted, so decrypting it gives back the plaintext "reset".
		var forgotten = await _users.ForgetPasswordAsync(Secrets("ann", resetSecret: "reset", resetDate: DateTime.UtcNow), default);
		Assert.Equal("reset", TripleDesCipher.Decrypt(forgotten.PasswordResetSecret!));
		// Without a reset date the request is refused.
		await Assert.ThrowsAsync<ArgumentException>(() => _users.ForgetPasswordAsync(Secrets("ann", resetSecret: "reset"), default));

		// A wrong reset secret returns null and leaves the pending reset in place, so the correct
		// secret still works next.
		Assert.Null(await _users.ResetPasswordAsync(Secrets("ann", resetSecret: "wrong"), default));
		var reset = (await _users.ResetPasswordAsync(Secrets("ann", resetSecret: "reset"), default))!;
		Assert.Null(reset.PasswordResetSecret);
		// The stored password never contains the plaintext, and the token is stored encrypted.
		Assert.DoesNotContain("new password", reset.Password);
		Assert.Equal("token", TripleDesCipher.Decrypt(reset.Token!));

		// A hard reset needs no reset secret but must have a password; a null password throws.
		var hard = (await _users.ResetPasswordHardAsync(Secrets("ann", password: "other"), default))!;
		Assert.NotEqual(reset.Password, hard.Password);
		await Assert.ThrowsAsync<ArgumentException>(() => _users.ResetPasswordHardAsync(Secrets("ann", password: null), default));
	}

	[Fact]
	public async Task ChangeEmailAndMailErrorRules()
	{
		var ann = await CreateAsync("ann");
		// The email becomes the username, which the next lookup by id confirms.
		await _users.ChangeUserEmailAsync(ann.UserId, "ann@example.com", default);
		var changed = (await _users.GetAsync(new ManicTimeUser("x", null, null, null, null, null, null) { UserId = ann.UserId }, default))!;
		Assert.Equal("ann@example.com", changed.Username);
		await Assert.ThrowsAsync<Oblatix.ManicTime.Shared.NotFoundException>(() => _users.ChangeUserEmailAsync(99, "a@b.c", default));

		await Assert.ThrowsAsync<ArgumentException>(() => _users.SetMailErrorAsync(99, "bounced", default));
		// Setting a mail error is refused for an existing user that is not locked, and throws a
		// different exception for an unknown id.
		await Assert.ThrowsAsync<InvalidOperationException>(() => _users.SetMailErrorAsync(ann.UserId, "bounced", default));
		// The lock is requested by the new username, since the email change replaced the old one.
		await _users.LockUserAsync(_users.CreateUserSource("ann@example.com"), default);
		await _users.SetMailErrorAsync(ann.UserId, "bounced", default);
		Assert.Equal("bounced", (await _services.GetRequiredService<IUserDatabase>().TryGetAsync(ann.UserId, default))!.MailError);
	}

	[Fact]
	public async Task PrimaryTeamSetKeptClearedAndCheckedAndUsersArchived()
	{
		var ann = await CreateAsync("ann");
		await _services.GetRequiredService<TeamDatabase>().SaveAsync(new Team(7, "Seven", [new TeamMember(ann.UserId, null)]), default);

		// The user is a member of team 7, so setting it succeeds; setting it again keeps the same
		// value and null clears it.
		Assert.Equal(7, (await _users.SetPrimaryTeamAsync(ann.UserId, 7))!.PrimaryTeamId);
		Assert.Equal(7, (await _users.SetPrimaryTeamAsync(ann.UserId, 7))!.PrimaryTeamId);
		Assert.Null((await _users.SetPrimaryTeamAsync(ann.UserId, null))!.PrimaryTeamId);
		// Team 8 does not exist and the user is not in it, so this throws, while an unknown user
		// id returns null.
		await Assert.ThrowsAsync<Exception>(() => _users.SetPrimaryTeamAsync(ann.UserId, 8));
		Assert.Null(await _users.SetPrimaryTeamAsync(99, 7));

		Assert.True((await _users.ArchiveUserAsync(ann, default))!.Archived);
	}

	[Fact]
	public async Task SeatLimitAndAllowedOperations()
	{
		// The license is written before any users are created, so the operations below are worked
		// out under it.
		await _services.GetRequiredService<LicenseWriter>().SaveAsync(LicenseKey.Empty, default);
		var ann = await CreateAsync("ann");
		var bob = await CreateAsync("bob");

		// The second user is archived before the call, and the first user's id is passed as the
		// second argument.
		var operations = await _users.GetUsersOperations([ann, (await _users.ArchiveUserAsync(bob, default))!], ann.UserId, default);
		Assert.Contains(ServerUserOperation.ChangePassword, operations[ann.UserId]);
		Assert.DoesNotContain(ServerUserOperation.DeleteUser, operations[ann.UserId]);
		// An archived user is left with usage reporting as its only operation.
		Assert.Equal([ServerUserOperation.ReportUsage], operations[bob.UserId]);
		// The same call succeeds with ChangePassword but returns false with ResetPassword,
		// matching the operation list above.
		Assert.False(await _users.UpdatePasswordAsync(ann.UserId, ann, ServerUserOperation.ResetPassword, default));
		Assert.True(await _users.UpdatePasswordAsync(ann.UserId, ann, ServerUserOperation.ChangePassword, default));
	}

	[Fact]
	public async Task ExpiredResetsGoAndDuplicateUsernamesAreRenamed()
	{
		await CreateAsync("ann");
		await CreateAsync("bob");
		// A reset two days old counts as expired and is cleared, while today's reset survives the
		// cleanup.
		await _users.ForgetPasswordAsync(Secrets("ann", resetSecret: "reset", resetDate: DateTime.UtcNow.AddDays(-2)), default);
		await _users.ForgetPasswordAsync(Secrets("bob", resetSecret: "reset", resetDate: DateTime.UtcNow), default);
		await _users.RemoveAllExpiredPasswordResetsAsync(default);
		var users = await _services.GetRequiredService<IUserDatabase>().GetAllUsersAsync(default);
		Assert.Null(users.Single(a => a.Username == "ann").PasswordResetSecret);
		Assert.NotNull(users.Single(a => a.Username == "bob").PasswordResetSecret);

		var database = _services.GetRequiredService<IUserDatabase>();
		// Three Windows users share a name that differs only in case, each with its own user key.
		foreach (var (name, key) in new[] { ("Dan", "S-1"), ("dan", "S-2"), ("DAN", "S-3") })
		{
			await database.SaveAsync(new ServerUser(name, null, new Oblatix.ManicTime.Server.Security.TokenGenerator()) { UserType = UserType.Windows, UserKey = key }, default);
		}
		await _users.RenameDuplicateUsernames(default);
		// The first keeps its name and later ones get suffixes: "dan" becomes "dan_old" and "DAN"
		// becomes "DAN_old1".
		Assert.Equal(["Dan", "dan_old", "DAN_old1"], (await database.GetAllUsersAsync(default)).Where(a => a.UserType == UserType.Windows).Select(a => a.Username));
	}

	[Fact]
	public async Task DeleteCleansTheUsersDataThenTheUser()
	{
		var ann = await CreateAsync("ann");
		var bob = await CreateAsync("bob");
		await _documents.SaveAsync(NotificationService.Collection, "n1", new Notification("n1", ann.UserId, "hi"), default);
		await _documents.SaveAsync(NotificationService.Collection, "n2", new Notification("n2", bob.UserId, "hi"), default);
		await _documents.SaveAsync(TagCombinationListDatabase.Collection, "t1", new TagCombinationList("t1", ann.UserId, "", ["a"]), default);
		await _documents.SaveAsync(AnnualLeaveDatabase.Collection, "l1", new AnnualLeave("l1", ann.UserId, DocumentType.AnnualLeave, null), default);
		await _documents.SaveAsync(LeaveService.Collection, "q1", new LeaveRequest("q1", ann.UserId, DateTime.UtcNow), default);
		await _documents.SaveAsync(LeaveService.Collection, "q2", new LeaveRequest("q2", bob.UserId, DateTime.UtcNow), default);
		await _documents.SaveAsync(TimelineService.Collection, "tl", new Timeline("tl", ann.UserId, new TimelineSchema(new TimelineType("Tags")), null, DateTime.UtcNow), default);
		// Screenshot settings point at a folder under the test directory, so deletion can find the
		// user's subfolder by id.
		using (var updater = await _server.Settings.GetUpdaterForGlobalScopeAsync())
		{
			updater.SetScreenshotsSettings(new ScreenshotsSettings(true, Path.Combine(_server.Dir, "shots"), null, 14, true));
			await updater.CommitAsync();
		}
		var screenshots = Directory.CreateDirectory(Path.Combine(_server.Dir, "shots", ann.UserId.ToString())).FullName;

		await _users.DeleteAsync(ann.UserId, default);

		// Only the deleted user's notifications and leave requests go, while the other user's "n2"
		// and "q2" stay.
		Assert.Equal("n2", Assert.Single(await _documents.GetAllAsync<Notification>(NotificationService.Collection, default)).Id);
		// Tag combination lists and timelines are kept but lose their owner instead of being
		// deleted.
		Assert.Null(Assert.Single(await _documents.GetAllAsync<TagCombinationList>(TagCombinationListDatabase.Collection, default)).OwnerId);
		Assert.Empty(await _documents.GetAllAsync<AnnualLeave>(AnnualLeaveDatabase.Collection, default));
		Assert.Equal("q2", Assert.Single(await _documents.GetAllAsync<LeaveRequest>(LeaveService.Collection, default)).Id);
		Assert.Null((await _services.GetRequiredService<ITimelineService>().GetTimelineAsync("tl", default))!.OwnerUserId);
		// The user's screenshot folder is removed along with the user record.
		Assert.False(Directory.Exists(screenshots));
		Assert.Equal("bob", Assert.Single(await _services.GetRequiredService<IUserDatabase>().GetAllUsersAsync(default)).Username);
	}

	[Fact]
	public async Task RemovingReferencesCleansTeamsRolesLeavesAndSettingsScope()
	{
		var ann = await CreateAsync("ann");
		// Id 99 belongs to no stored user, which shows that only the target user's references are
		// removed.
		await _services.GetRequiredService<TeamDatabase>().SaveAsync(new Team(1, "One", [new TeamMember(ann.UserId, null), new TeamMember(99, null)]), default);
		await _documents.SaveAsync(ServerRoleDatabase.Collection, "r", new RoleModel { RoleId = "r", Users = [ann.UserId.ToString(), "99"] }, default);
		await _documents.SaveAsync(LeaveService.Collection, "q", new LeaveRequest("q", ann.UserId, DateTime.UtcNow), default);
		await _documents.SaveAsync(AnnualLeaveDatabase.Collection, "kept", new AnnualLeave("kept", 99, DocumentType.Replacement, null), default);
		// "gone" is owned by user 99 but has a compensation item pointing at the target user, so
		// it is removed; "kept" has no items and stays.
		await _documents.SaveAsync(AnnualLeaveDatabase.Collection, "gone", new AnnualLeave("gone", 99, DocumentType.Replacement, new([new(CompensationLeaveItemType.TimeInLieu, ann.UserId)])), default);
		// A user-scoped setting is written so the test can check that the user's settings scope is
		// cleared.
		using (var updater = await _server.Settings.GetUpdaterAsync(SettingsScopes.User(ann.UserId), null, default))
		{
			updater.Set("dashboard.layout", "wide");
			await updater.CommitAsync();
		}

		await _users.RemoveAllUserReferences(ann, default);

		// Team members and role user lists both lose only the target user; role users are held as
		// id strings.
		Assert.Equal([99], (await _services.GetRequiredService<TeamDatabase>().GetAsync(1, default))!.Members.Select(a => a.UserId));
		Assert.Equal(["99"], Assert.Single(await _documents.GetAllAsync<RoleModel>(ServerRoleDatabase.Collection, default)).Users);
		Assert.Empty(await _documents.GetAllAsync<LeaveRequest>(LeaveService.Collection, default));
		Assert.Equal("kept", Assert.Single(await _documents.GetAllAsync<AnnualLeave>(AnnualLeaveDatabase.Collection, default)).Id);
		Assert.Null(_server.Settings.GetSnapshot(SettingsScopes.User(ann.UserId)).Get<string>("dashboard.layout"));
		// Removing references also removes the user record.
		Assert.Empty(await _services.GetRequiredService<IUserDatabase>().GetAllUsersAsync(default));
	}

	[Fact]
	public async Task ReferencesOfAlreadyDeletedUsersAreRemoved()
	{
		// User 5 was never created, so this data belongs to an already deleted user.
		await _documents.SaveAsync(NotificationService.Collection, "n", new Notification("n", 5, "hi"), default);
		await _documents.SaveAsync(TimelineService.Collection, "tl", new Timeline("tl", 5, new TimelineSchema(new TimelineType("Tags")), null, DateTime.UtcNow), default);

		// Notifications of the missing user are deleted, while their timeline is kept and its
		// owner cleared.
		await _users.RemoveAllDeletedUserReferencesAsync(default);

		Assert.Empty(await _documents.GetAllAsync<Notification>(NotificationService.Collection, default));
		Assert.Null((await _services.GetRequiredService<ITimelineService>().GetTimelineAsync("tl", default))!.OwnerUserId);
	}
}
