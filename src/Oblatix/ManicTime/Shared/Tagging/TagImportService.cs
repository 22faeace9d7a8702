/*
 * Keeps one tag list per timeline in the document store. Importing reads the target's and the
 * source's lists and saves the combined list under the target's key; the source's list is left
 * unchanged.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging
{
	public enum TagMode
	{
		Merge
	}

	/// <summary>
	/// A timeline's tags, one document a timeline, keyed by timeline key.
	/// </summary>
	public record TimelineTags(string TimelineKey, string[] Tags);

	public class TagImportService
	{
		public const string Collection = "TimelineTags";

		private readonly DocumentDatabase _documentDatabase;

		public TagImportService(DocumentDatabase documentDatabase)
		{
			_documentDatabase = documentDatabase;
		}

		/// <summary>
		/// Merging adds the source's tags that the target does not have yet.
		/// </summary>
		public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
		{
			var targetTags = await GetTagsAsync(target.TimelineKey, cancellationToken).ConfigureAwait(false);
			var sourceTags = await GetTagsAsync(source.TimelineKey, cancellationToken).ConfigureAwait(false);
			// Union keeps the target's order, appends new source tags and drops duplicates by
			// exact, case-sensitive match: target [a, b] and source [b, B] give [a, b, B].
			var merged = new TimelineTags(target.TimelineKey, targetTags.Union(sourceTags).ToArray());
			await _documentDatabase.SaveAsync(Collection, target.TimelineKey, merged, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// A timeline without a stored tag document counts as having no tags.
		/// </summary>
		private async Task<string[]> GetTagsAsync(string timelineKey, CancellationToken cancellationToken) =>
			(await _documentDatabase.GetAsync<TimelineTags>(Collection, timelineKey, cancellationToken).ConfigureAwait(false))?.Tags ?? [];
	}
}
