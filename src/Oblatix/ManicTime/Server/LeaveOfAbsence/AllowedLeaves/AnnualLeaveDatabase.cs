/*
 * Stores allowed leaves and leave balances as documents in two document-database collections,
 * AnnualLeaves and AnnualLeaveBalances, each tied to a user id. Removal works by predicate: by one
 * user's id, or by all user ids missing from the set IUserDatabase currently returns. That set is
 * fetched once per call, before the delete runs.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence.CompensationLeaves.Storage;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves
{
	/// <summary>
	/// Kind of entry held in the AnnualLeaves collection. Compensation leaves also carry
	/// CompensationLeaveData.
	/// </summary>
	public enum DocumentType
	{
		AnnualLeave,
		Replacement,
		CompensationLeave
	}

	public record AnnualLeave(string Id, int UserId, DocumentType DocumentType, CompensationLeaveData? CompensationLeaveData);

	public record AnnualLeaveBalance(string Id, int UserId, double Days);

	/// <summary>
	/// Allowed leaves and leave balances, one document each.
	/// </summary>
	public class AnnualLeaveDatabase
	{
		/// <summary>
		/// Documents are stored and found under these collection names.
		/// </summary>
		public const string Collection = "AnnualLeaves";
		public const string BalanceCollection = "AnnualLeaveBalances";

		private readonly DocumentDatabase _documentDatabase;
		private readonly IUserDatabase _userDatabase;

		public AnnualLeaveDatabase(DocumentDatabase documentDatabase, IUserDatabase userDatabase)
		{
			_documentDatabase = documentDatabase;
			_userDatabase = userDatabase;
		}

		public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) => _documentDatabase.GetAllAsync<AnnualLeave>(Collection, cancellationToken);

		public Task DeleteAsync(string id, CancellationToken cancellationToken) => _documentDatabase.DeleteAsync(Collection, id, cancellationToken);

		/// <summary>
		/// Removes every document of the user, whatever its DocumentType. The second lambda gives
		/// each document's id.
		/// </summary>
		public Task RemoveWithAllRequestsAsync(int userId, CancellationToken cancellationToken) => _documentDatabase.DeleteWhereAsync<AnnualLeave>(Collection, a => a.UserId == userId, a => a.Id, cancellationToken);

		/// <summary>
		/// User ids are read once. Any allowed-leave document whose UserId is not in that set is
		/// deleted.
		/// </summary>
		public async Task RemoveAllUnusedDataAsync(CancellationToken cancellationToken)
		{
			var userIds = await _userDatabase.GetUserIdsAsync(cancellationToken).ConfigureAwait(false);
			await _documentDatabase.DeleteWhereAsync<AnnualLeave>(Collection, a => !userIds.Contains(a.UserId), a => a.Id, cancellationToken).ConfigureAwait(false);
		}

		public Task DeleteBalancesByUserIdAsync(int userId, CancellationToken cancellationToken) =>
			_documentDatabase.DeleteWhereAsync<AnnualLeaveBalance>(BalanceCollection, a => a.UserId == userId, a => a.Id, cancellationToken);

		/// <summary>
		/// Same rule as RemoveAllUnusedDataAsync, applied to the balances collection.
		/// </summary>
		public async Task DeleteBalancesOnDeletedUsersAsync(CancellationToken cancellationToken)
		{
			var userIds = await _userDatabase.GetUserIdsAsync(cancellationToken).ConfigureAwait(false);
			await _documentDatabase.DeleteWhereAsync<AnnualLeaveBalance>(BalanceCollection, a => !userIds.Contains(a.UserId), a => a.Id, cancellationToken).ConfigureAwait(false);
		}
	}
}
