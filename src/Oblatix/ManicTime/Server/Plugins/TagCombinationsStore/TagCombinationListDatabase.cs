/*
 * Stores lists of tag combinations as documents that carry an optional owner user id and a tenant.
 * When an owner goes away, its lists are kept and only the owner reference is cleared. A whole
 * tenant's lists can also be deleted. Owner clearing loads every list and saves each changed one
 * separately.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore
{
	/// <summary>
	/// OwnerId null means the list has no owner. Lists in that state are never changed by owner
	/// clearing.
	/// </summary>
	public record TagCombinationList(string Id, int? OwnerId, string Tenant, string[] TagCombinations);

	/// <summary>
	/// Lists of tag combinations, one document each, with the user that owns it and its tenant.
	/// </summary>
	public class TagCombinationListDatabase
	{
		public const string Collection = "TagCombinationLists";

		private readonly DocumentDatabase _documentDatabase;
		private readonly IUserDatabase _userDatabase;

		public TagCombinationListDatabase(DocumentDatabase documentDatabase, IUserDatabase userDatabase)
		{
			_documentDatabase = documentDatabase;
			_userDatabase = userDatabase;
		}

		/// <summary>
		/// The owner's lists stay, with no owner.
		/// </summary>
		public Task ClearOwnerReferencesAsync(int ownerId, CancellationToken cancellationToken) => ClearOwnersAsync(a => a == ownerId, cancellationToken);

		/// <summary>
		/// Clears the owner of every list whose owner id is not in the current user id set; such
		/// lists stay in the collection.
		/// </summary>
		public async Task DeleteReferencesToDeletedUsersAsync(CancellationToken cancellationToken)
		{
			var userIds = await _userDatabase.GetUserIdsAsync(cancellationToken).ConfigureAwait(false);
			await ClearOwnersAsync(a => !userIds.Contains(a), cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Deletes every list whose Tenant equals UserContext.Tenant, whoever owns it.
		/// </summary>
		public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
			_documentDatabase.DeleteWhereAsync<TagCombinationList>(Collection, a => a.Tenant == UserContext.Tenant, a => a.Id, cancellationToken);

		/// <summary>
		/// Loads the whole collection and selects lists that have an owner matching isCleared. Each
		/// one is saved under its own id as a copy with OwnerId set to null, one save per list.
		/// </summary>
		private async Task ClearOwnersAsync(Func<int, bool> isCleared, CancellationToken cancellationToken)
		{
			foreach (var list in (await _documentDatabase.GetAllAsync<TagCombinationList>(Collection, cancellationToken).ConfigureAwait(false)).Where(a => a.OwnerId is int ownerId && isCleared(ownerId)))
			{
				await _documentDatabase.SaveAsync(Collection, list.Id, list with { OwnerId = null }, cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
