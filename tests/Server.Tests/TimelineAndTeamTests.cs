/*
 * Tests merging a timeline's tags into its owner's server-tag timeline, building timeline error
 * messages, and assigning primary teams after team saves. Each test builds its own container from
 * a fresh TestServer and seeds users, timelines and tags straight into the document database
 * instead of going through controllers. SignIn replaces the current HttpContext with a principal
 * whose claims are the granted operations, which is how authorization checks see the caller. The
 * primary-team tests run the startup service and then poll or record timers, because updates
 * happen in the background after a team is saved.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public sealed class TimelineAndTeamTests : IDisposable
{
	private readonly TestServer _server = new();
	private readonly IServiceProvider _services;
	private readonly DocumentDatabase _documents;

	public TimelineAndTeamTests()
	{
		_services = _server.CreateContainer();
		_documents = _services.GetRequiredService<DocumentDatabase>();
	}

	public void Dispose() => _server.Dispose();

	/// <summary>
	/// Display names are the username upper-cased, so error messages can be checked against a
	/// predictable value such as "ANN".
	/// </summary>
	private Task<ServerUser> SaveUserAsync(string name, int? primaryTeamId = null) =>
		_services.GetRequiredService<IUserDatabase>().SaveAsync(new ServerUser(name, null, new TokenGenerator()) { DisplayName = name.ToUpper(), PrimaryTeamId = primaryTeamId }, default);

	/// <summary>
	/// A timeline is stored as two documents under the same key: the timeline itself, and its tag
	/// list in the tag-import collection.
	/// </summary>
	private async Task SaveTimelineAsync(string key, int ownerUserId, string type, params string[] tags)
	{
		await _documents.SaveAsync(TimelineService.Collection, key, new Timeline(key, ownerUserId, new TimelineSchema(new TimelineType(type)), "Laptop", DateTime.UtcNow), default);
		await _documents.SaveAsync(TagImportService.Collection, key, new TimelineTags(key, tags), default);
	}

	/// <summary>
	/// Until this runs, the accessor has no signed-in principal, so operations that need
	/// authorization are refused.
	/// </summary>
	private void SignIn(params Operation[] operations) =>
		_services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
		{
			User = new ClaimsPrincipal(new ClaimsIdentity(operations.Select(a => new Claim(AuthorizationToken.OperationClaimType, a.ToString())), "test"))
		};

	[Fact]
	public async Task TimelineMergesIntoItsOwnersServerTagTimelineAndIsDeleted()
	{
		var ann = await SaveUserAsync("ann");
		await SaveTimelineAsync("laptop", ann.UserId, "Tags", "a", "b");
		await SaveTimelineAsync("server", ann.UserId, ServerTagTimelineService.SchemaTypeName, "b", "c");
		SignIn(Operation.EditTimelines);

		// Only the source key is passed; the target is found from the source timeline's owner.
		await _services.GetRequiredService<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync("laptop", default);

		// Tags already on the server timeline stay first and the source's tags are added only when
		// missing, so "b","c" plus "a","b" gives "b","c","a".
		Assert.Equal(["b", "c", "a"], (await _documents.GetAsync<TimelineTags>(TagImportService.Collection, "server", default))!.Tags);
		// A successful merge also deletes the source timeline.
		Assert.Null(await _services.GetRequiredService<ITimelineService>().GetTimelineAsync("laptop", default));
	}

	[Fact]
	public async Task MergeRefusesMissingTimelinesMissingTargetsItselfAndUnauthorizedCallers()
	{
		var ann = await SaveUserAsync("ann");
		var bob = await SaveUserAsync("bob");
		await SaveTimelineAsync("server", ann.UserId, ServerTagTimelineService.SchemaTypeName);
		await SaveTimelineAsync("bobs", bob.UserId, "Tags");
		var merge = _services.GetRequiredService<MyTimelinesControllerService>();

		// Called before SignIn, so the missing authorization fails before any lookup.
		await Assert.ThrowsAsync<UnauthorizedAccessException>(() => merge.MergeTimelineIntoServerTagTimelineAsync("server", default));
		SignIn(Operation.EditTimelines);
		await Assert.ThrowsAsync<NotFoundException>(() => merge.MergeTimelineIntoServerTagTimelineAsync("missing", default));
		// Only the first user has a server-tag timeline, so a timeline owned by the second user
		// has no target to merge into.
		await Assert.ThrowsAsync<OperationValidationException>(() => merge.MergeTimelineIntoServerTagTimelineAsync("bobs", default));
		// The server-tag timeline itself cannot be its own merge source.
		await Assert.ThrowsAsync<OperationValidationException>(() => merge.MergeTimelineIntoServerTagTimelineAsync("server", default));
	}

	[Fact]
	public async Task ErrorMessageNamesAKnownTimelineAndOnlyTheKeyOfAnUnknownOne()
	{
		var ann = await SaveUserAsync("ann");
		await SaveTimelineAsync("laptop", ann.UserId, "Tags");
		var errors = _services.GetRequiredService<ErrorHelper>();

		// A known timeline is described by key, owner display name, device name and type before
		// the exception text.
		Assert.StartsWith("Error on timeline laptop, ANN, Laptop, Tags. System.Exception: boom", await errors.CreateTimelineErrorMessageAsync(new Exception("boom"), "laptop", default));
		// An unknown key adds nothing after the key.
		Assert.StartsWith("Error on timeline missing. System.Exception", await errors.CreateTimelineErrorMessageAsync(new Exception("boom"), "missing", default));
	}

	[Fact]
	public async Task TeamSaveGivesUsersAllowedPrimaryTeams()
	{
		var ann = await SaveUserAsync("ann");
		// This user starts with primary team 1 but belongs to no team, so the update should clear
		// it.
		var bob = await SaveUserAsync("bob", primaryTeamId: 1);
		var startupService = _services.GetServices<IStartupService>().OfType<PrimaryTeamsStartupService>().Single();
		await startupService.StartAsync(default);
		try
		{
			var teams = _services.GetRequiredService<TeamDatabase>();
			await teams.SaveAsync(new Team(1, "Field", [new TeamMember(ann.UserId, 3)]), default);
			await teams.SaveAsync(new Team(2, "Office", [new TeamMember(ann.UserId, null)]), default);

			var users = _services.GetRequiredService<IUserDatabase>();
			// Polls up to 50 times at 100 ms (about five seconds) until the first user has a
			// primary team and the second has lost theirs.
			for (var i = 0; i < 50 && ((await users.TryGetAsync(ann.UserId, default))!.PrimaryTeamId == null || (await users.TryGetAsync(bob.UserId, default))!.PrimaryTeamId != null); i++)
			{
				await Task.Delay(100);
			}
			// The test expects team 2 as the result, even though team 1 was saved first.
			Assert.Equal(2, (await users.TryGetAsync(ann.UserId, default))!.PrimaryTeamId);
			Assert.Null((await users.TryGetAsync(bob.UserId, default))!.PrimaryTeamId);
		}
		finally
		{
			// Stopping in finally keeps the background updater from outliving the disposed server.
			await startupService.StopAsync(default);
		}
	}

	/// <summary>
	/// Records the due time of every timer the scheduler creates, then returns a real timer created
	/// with an infinite due time so it starts disabled instead of running an update.
	/// </summary>
	private sealed class ManualTime : TimeProvider
	{
		public readonly List<TimeSpan> DueTimes = new();

		public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
		{
			// Timers may be created from background threads while the test reads the list.
			lock (DueTimes)
			{
				DueTimes.Add(dueTime);
			}
			return System.CreateTimer(callback, state, Timeout.InfiniteTimeSpan, period);
		}
	}

	[Fact]
	public async Task FirstUpdateComesTenSecondsAfterStartAndSavesAskOneSecondLaterUntilStopped()
	{
		var time = new ManualTime();
		var scheduler = new PrimaryTeamUpdaterScheduler(_services.GetRequiredService<PrimaryTeamUpdater>(), time);
		var teams = _services.GetRequiredService<TeamDatabase>();
		var startupService = new PrimaryTeamsStartupService(scheduler, new PrimaryTeamSavedObserver(teams.Saved, scheduler));

		await startupService.StartAsync(default);
		await teams.SaveAsync(new Team(1, "One", []), default);
		// Waits up to 50 × 20 ms for the second timer, the one the save schedules.
		for (var i = 0; i < 50 && time.DueTimes.Count < 2; i++)
		{
			await Task.Delay(20);
		}
		await startupService.StopAsync(default);
		// A save after stopping must not schedule anything, so the list stays at two entries.
		await teams.SaveAsync(new Team(1, "One", []), default);
		await Task.Delay(100);

		// Start schedules the first update 10 seconds out and the save asks for one 1 second out.
		Assert.Equal([TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(1)], time.DueTimes);
	}

	[Fact]
	public void GroupByPrimaryTeamLeavesOutUsersWithoutOne()
	{
		var one = new Team(1, "One", []);
		var users = new[] { new ServerUser("a", 1, new TokenGenerator()) { PrimaryTeamId = 1 }, new ServerUser("b", 2, new TokenGenerator()), new ServerUser("c", 3, new TokenGenerator()) { PrimaryTeamId = 9 }, new ServerUser("d", 4, new TokenGenerator()) { PrimaryTeamId = 1 } };

		// User "b" has no primary team and user "c" points at team 9, which is missing from the
		// dictionary, so both are dropped and only team 1's group remains.
		var groups = users.GroupByPrimaryTeam(a => a, new Dictionary<int, Team> { [1] = one }).ToArray();

		Assert.Same(one, Assert.Single(groups).Key);
		Assert.Equal(["a", "d"], groups[0].Select(a => a.Username));
	}
}
