using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
	public record LeaveRequest(string Id, int UserId, DateTime Date);

	/// <summary>
	/// Which references of removed users go: all of them, or with a maximum data age only those
	/// older than it, as newer data is kept.
	/// </summary>
	public record RemovedUserReferenceFilter(DateTime? MaxDataAge)
	{
		public bool Applies(DateTime date) => MaxDataAge == null || date < MaxDataAge;
	}

	/// <summary>
	/// Leave requests, one document each.
	/// </summary>
	public class LeaveService
	{
		public const string Collection = "LeaveRequests";

		private readonly DocumentDatabase _documentDatabase;
		private readonly IUserDatabase _userDatabase;

		public LeaveService(DocumentDatabase documentDatabase, IUserDatabase userDatabase)
		{
			_documentDatabase = documentDatabase;
			_userDatabase = userDatabase;
		}

		public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) => _documentDatabase.DeleteWhereAsync<LeaveRequest>(Collection, a => a.UserId == userId, a => a.Id, cancellationToken);

		/// <summary>
		/// Removes the user's requests, as the filter allows.
		/// </summary>
		public Task RemoveWithAllRequestsAsync(int userId, RemovedUserReferenceFilter filter, CancellationToken cancellationToken) =>
			_documentDatabase.DeleteWhereAsync<LeaveRequest>(Collection, a => a.UserId == userId && filter.Applies(a.Date), a => a.Id, cancellationToken);

		/// <summary>
		/// Removes the requests of users that are deleted or gone, as the filter allows.
		/// </summary>
		public async Task RemoveAllDeletedUsersAsync(RemovedUserReferenceFilter filter, CancellationToken cancellationToken)
		{
			var userIds = await _userDatabase.GetUserIdsAsync(cancellationToken).ConfigureAwait(false);
			await _documentDatabase.DeleteWhereAsync<LeaveRequest>(Collection, a => !userIds.Contains(a.UserId) && filter.Applies(a.Date), a => a.Id, cancellationToken).ConfigureAwait(false);
		}
	}

	public record LeaveType(string Id, string Name, string Tenant);

	/// <summary>
	/// Leave types; each belongs to the tenant it was made in.
	/// </summary>
	public class LeaveTypeDatabase
	{
		public const string Collection = "LeaveTypes";

		private readonly DocumentDatabase _documentDatabase;

		public LeaveTypeDatabase(DocumentDatabase documentDatabase)
		{
			_documentDatabase = documentDatabase;
		}

		public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
			_documentDatabase.DeleteWhereAsync<LeaveType>(Collection, a => a.Tenant == UserContext.Tenant, a => a.Id, cancellationToken);
	}
}
