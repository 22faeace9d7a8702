/*
 * Merges a timeline into the server tag timeline of the same owner and then deletes the source.
 * After checking EditTimelines, it loads the source, finds the owner's server tag timeline, and
 * rejects a missing target or a source that is the target. Tags are imported in merge mode while
 * the target is locked, and the source is deleted afterwards under its own lock. Each lock waits
 * up to 10 seconds and is released before the next is taken, so the two are never held together.
 */
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class MyTimelinesControllerService
    {
        private readonly ITimelineService _timelineService;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        private readonly TagImportService _tagImportService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public MyTimelinesControllerService(
            ITimelineService timelineService,
            ServerTagTimelineService serverTagTimelineService,
            TagImportService tagImportService,
            TimelineLockService timelineLockService,
            IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _timelineService = timelineService;
            _serverTagTimelineService = serverTagTimelineService;
            _tagImportService = tagImportService;
            _timelineLockService = timelineLockService;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

            // The lookup uses CancellationToken.None, so cancellation of the request does not
            // abort this step.
            var sourceTimeline = await this._timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);
            if (sourceTimeline is null) { throw new NotFoundException($"Timeline {sourceTimelineKey} not found!"); }

            var serverTagTimeline = await this._serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerUserId, cancellationToken).ConfigureAwait(false);
            if (serverTagTimeline is null)
            {
                throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerUserId} not found!");
            }
            // Without this check the tags would be merged into themselves and the timeline then
            // deleted.
            if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
            {
                throw new OperationValidationException("Cannot merge same timeline!");
            }

            // Only the target is locked while tags are imported into it.
            using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            {
                // Merge tags
                await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Merge, cancellationToken).ConfigureAwait(false);
            }

            // Deletion runs only after the import has finished; if the import throws, the source
            // is left in place.
            using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            {
                // The reason text is recorded with the deletion, and no environment is passed.
                await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, deleteReason: "Merged into server tag timeline", environment: null, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
