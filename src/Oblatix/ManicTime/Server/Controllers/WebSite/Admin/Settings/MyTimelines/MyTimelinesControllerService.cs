/*
 * Merges one user timeline into its owner's server tag timeline and then deletes the source. The
 * caller must be authorized for EditTimelines. The source is looked up by key, the target is found
 * from the source's owner, and a merge of a timeline into itself is refused. Tags are imported in
 * TagMode.Create while both timelines are locked for update. The source stays locked until it has
 * been deleted. MyTimelinesModule registers the service once per lifetime scope.
 */
#nullable enable
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Entities;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class MyTimelinesControllerService
    {
        private readonly ITimelineService _timelineService;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        private readonly TagImportService _tagImportService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public MyTimelinesControllerService(ITimelineService timelineService,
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

            // This lookup runs with CancellationToken.None, so cancelling does not stop it; every
            // later call passes the caller's token.
            var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);
            if (sourceTimeline == null)
            {
                // A missing source is reported as not found, while a missing target and a
                // self-merge below raise OperationValidationException.
                throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");
            }

            var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);
            if (serverTagTimeline == null)
            {
                throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
            }

            // Without this check, tags would be imported into the same timeline, which would then
            // be deleted.
            if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
            {
                throw new OperationValidationException("Cannot merge same timeline!");
            }

            // Each lock waits up to 10 seconds. The source stays locked from before the import until
            // it is deleted, so no change reaches it in between; the target is locked for the import.
            using (await _timelineLockService
                       .LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken)
                       .ConfigureAwait(false))
            {
                // This lock sits inside the source lock, and its block ends after the import, so
                // the delete below runs holding only the source lock.
                using (await _timelineLockService
                           .LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken)
                           .ConfigureAwait(false))
                {
                    // If the import throws, the delete is never reached and the source timeline
                    // remains.
                    await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Create, cancellationToken).ConfigureAwait(false);
                }

                // Because the caller's token is passed here, a cancellation after a finished
                // import can leave the source in place with its tags already copied.
                await _timelineService.DeleteTimelineAsync(
                    sourceTimeline.TimelineKey,
                    "Merged into server tag timeline",
                    null,
                    cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
