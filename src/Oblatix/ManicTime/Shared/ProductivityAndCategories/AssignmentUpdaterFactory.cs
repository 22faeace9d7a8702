/*
 * Loads the current tenant's assignment rules into an updater and lets callers drop rules from
 * that in-memory list, but deletes them from the document store only on commit. Removing users
 * from rules works differently: it reads the stored rules directly and saves each changed rule at
 * once. CreateAsync is the usual entry point. Create alone returns an updater with nothing loaded,
 * so DeleteAll or DeleteRange on it deletes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories
{
	public record AssignmentUsers(int[] UserIds);

	/// <summary>
	/// An assignment rule: what it assigns goes to these users. It belongs to the tenant it was made in.
	/// </summary>
	public record Assignment(string Id, AssignmentUsers Users, string Tenant);

	public class AssignmentUpdaterFactory
	{
		public const string Collection = "Assignments";

		private readonly DocumentDatabase _documentDatabase;
		private readonly IUserDatabase _userDatabase;

		public AssignmentUpdaterFactory(DocumentDatabase documentDatabase, IUserDatabase userDatabase)
		{
			_documentDatabase = documentDatabase;
			_userDatabase = userDatabase;
		}

		public AssignmentUpdater Create() => new(_documentDatabase, _userDatabase);

		/// <summary>
		/// An updater over the current tenant's assignments; its deletes take effect on commit.
		/// </summary>
		public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken)
		{
			var updater = Create();
			await updater.LoadAsync(cancellationToken).ConfigureAwait(false);
			return updater;
		}
	}

	public sealed class AssignmentUpdater : IDisposable
	{
		private readonly DocumentDatabase _documentDatabase;
		private readonly IUserDatabase _userDatabase;
		private readonly List<Assignment> _assignments = new();
		private readonly List<Assignment> _deleted = new();

		internal AssignmentUpdater(DocumentDatabase documentDatabase, IUserDatabase userDatabase)
		{
			_documentDatabase = documentDatabase;
			_userDatabase = userDatabase;
		}

		/// <summary>
		/// Reads every stored assignment and keeps those whose Tenant equals UserContext.Tenant at
		/// the time of the call. Each call appends, so a second call would list every rule twice.
		/// </summary>
		internal async Task LoadAsync(CancellationToken cancellationToken) =>
			_assignments.AddRange((await _documentDatabase.GetAllAsync<Assignment>(AssignmentUpdaterFactory.Collection, cancellationToken).ConfigureAwait(false)).Where(a => a.Tenant == UserContext.Tenant));

		public Task UnassignAnnotationsOnAssignmentRulesById(UserContext userContext, string timeZoneId, int userId) => UnassignAsync(a => a == userId);

		public async Task UnassignAnnotationsOnAssignmentRulesOnDeletedUsers(UserContext userContext, string timeZoneId)
		{
			var userIds = await _userDatabase.GetUserIdsAsync(CancellationToken.None).ConfigureAwait(false);
			await UnassignAsync(a => !userIds.Contains(a)).ConfigureAwait(false);
		}

		public void DeleteAll() => DeleteRange(_ => true);

		/// <summary>
		/// The predicate runs twice for each rule, once to collect it and once to remove it, so it
		/// must give the same answer both times. Removed rules stay in the store until CommitAsync.
		/// </summary>
		public void DeleteRange(Func<Assignment, bool> predicate)
		{
			_deleted.AddRange(_assignments.Where(predicate));
			_assignments.RemoveAll(a => predicate(a));
		}

		/// <summary>
		/// Deletes run in list order. If one delete throws, _deleted is not cleared, and a later
		/// CommitAsync starts again from the first entry.
		/// </summary>
		public async Task CommitAsync(CancellationToken cancellationToken)
		{
			foreach (var assignment in _deleted)
			{
				await _documentDatabase.DeleteAsync(AssignmentUpdaterFactory.Collection, assignment.Id, cancellationToken).ConfigureAwait(false);
			}
			_deleted.Clear();
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// A changed rule keeps its id and tenant and loses only the matching users. For example,
		/// users [3, 5, 8] with unassign matching 5 are saved as [3, 8], and a rule with no
		/// matching user is not written at all.
		/// </summary>
		private async Task UnassignAsync(Func<int, bool> unassign)
		{
			foreach (var assignment in await _documentDatabase.GetAllAsync<Assignment>(AssignmentUpdaterFactory.Collection, CancellationToken.None).ConfigureAwait(false))
			{
				if (assignment.Users.UserIds.Any(unassign))
				{
					var users = new AssignmentUsers(assignment.Users.UserIds.Where(a => !unassign(a)).ToArray());
					await _documentDatabase.SaveAsync(AssignmentUpdaterFactory.Collection, assignment.Id, assignment with { Users = users }, CancellationToken.None).ConfigureAwait(false);
				}
			}
		}
	}
}
