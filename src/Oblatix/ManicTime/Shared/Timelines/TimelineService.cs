/*
 * Reads and deletes timeline documents and detaches timelines from their owners. Clearing an owner
 * rewrites the timeline with no OwnerUserId, either for one user or for every owner id not among
 * the stored users, and can optionally spare timelines with recent data.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Timelines
{
	public record TimelineType(string Name);

	public record TimelineSchema(TimelineType Type);

	public record Timeline(string TimelineKey, int? OwnerUserId, TimelineSchema Schema, string? DeviceDisplayName, DateTime UpdatedUtcTime)
	{
		/// <summary>
		/// Only a null DeviceDisplayName falls back to the given default; an empty one does not.
		/// </summary>
		public string? GetDeviceDisplayName(string? defaultName) => DeviceDisplayName ?? defaultName;
	}

	public interface ITimelineService
	{
		Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

		Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

		Task DeleteTimelineAsync(string timelineKey, string deleteReason, string? environment = null, CancellationToken cancellationToken = default);

		Task ClearOwnerReferencesAsync(int ownerId, int? keepReferencesByDataAgeThresholdInDays, CancellationToken cancellationToken);

		Task DeleteReferencesToDeletedUsersAsync(int? keepReferencesByDataAgeThresholdInDays, CancellationToken cancellationToken);
	}

	/// <summary>
	/// Timelines, one document each, keyed by timeline key.
	/// </summary>
	public class TimelineService : ITimelineService
	{
		public const string Collection = "Timelines";

		private readonly DocumentDatabase _documentDatabase;
		private readonly IUserDatabase _userDatabase;
		private readonly TimeProvider _timeProvider;

		public TimelineService(DocumentDatabase documentDatabase, IUserDatabase userDatabase, TimeProvider timeProvider)
		{
			_documentDatabase = documentDatabase;
			_userDatabase = userDatabase;
			_timeProvider = timeProvider;
		}

		public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => _documentDatabase.GetAllAsync<Timeline>(Collection, cancellationToken);

		public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) => _documentDatabase.GetAsync<Timeline>(Collection, timelineKey, cancellationToken);

		public async Task DeleteTimelineAsync(string timelineKey, string deleteReason, string? environment = null, CancellationToken cancellationToken = default)
		{
			// The log line is written only after the delete returns, so a failed delete leaves no
			// entry.
			await _documentDatabase.DeleteAsync(Collection, timelineKey, cancellationToken).ConfigureAwait(false);
			ApplicationLog.WriteInfo("Timeline {0} deleted: {1}", timelineKey, deleteReason);
		}

		/// <summary>
		/// With a threshold, timelines updated within that many days keep their owner.
		/// </summary>
		public Task ClearOwnerReferencesAsync(int ownerId, int? keepReferencesByDataAgeThresholdInDays, CancellationToken cancellationToken) =>
			ClearOwnersAsync(a => a == ownerId, keepReferencesByDataAgeThresholdInDays, cancellationToken);

		public async Task DeleteReferencesToDeletedUsersAsync(int? keepReferencesByDataAgeThresholdInDays, CancellationToken cancellationToken)
		{
			var userIds = await _userDatabase.GetUserIdsAsync(cancellationToken).ConfigureAwait(false);
			// The id set leaves out users marked deleted, so their timelines lose their owner too,
			// along with the timelines of users no longer stored.
			await ClearOwnersAsync(a => !userIds.Contains(a), keepReferencesByDataAgeThresholdInDays, cancellationToken).ConfigureAwait(false);
		}

		private async Task ClearOwnersAsync(Func<int, bool> isCleared, int? keepReferencesByDataAgeThresholdInDays, CancellationToken cancellationToken)
		{
			// With 30 days, keepAfter is now minus 30 days: a timeline last updated 40 days ago
			// loses its owner, and one updated 10 days ago keeps it. A null threshold becomes 0
			// here, but the check below then clears every matching timeline regardless.
			var keepAfter = _timeProvider.GetUtcNow().UtcDateTime.AddDays(-keepReferencesByDataAgeThresholdInDays ?? 0);
			// Timelines without an owner are never touched. Each matching timeline is saved on its
			// own, so a failure part-way leaves the earlier ones already cleared.
			foreach (var timeline in (await GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(a => a.OwnerUserId is int ownerId && isCleared(ownerId)))
			{
				if (keepReferencesByDataAgeThresholdInDays == null || timeline.UpdatedUtcTime < keepAfter)
				{
					await _documentDatabase.SaveAsync(Collection, timeline.TimelineKey, timeline with { OwnerUserId = null }, cancellationToken).ConfigureAwait(false);
				}
			}
		}
	}
}
