/*
 * Builds error messages that identify a timeline by its details rather than only by its key.
 * CreateTimelineErrorMessageAsync asks GetTimelineDetailsAsync for the key, owner display name,
 * device display name and schema type name. When that lookup yields nothing, it falls back to the
 * bare key. The lookup logs and swallows its own exceptions, including cancellation, so a timeline
 * or user that cannot be read never stops the message from being built.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server
{
    public class ErrorHelper
    {
        public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
        {
            _timelineService = timelineService;
            _userDatabase = userDatabase;
        }

        public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
        {
            var data = await GetTimelineDetailsAsync(timelineKey, cancellationToken).ConfigureAwait(false);

            if (data == null)
                return $"Error on timeline {timelineKey}. {ex}";
            return $"Error on timeline {data.Item1}, {data.Item2}, {data.Item3}, {data.Item4}. {ex}";
        }

        private async Task<Tuple<string, string, string, string>?> GetTimelineDetailsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);

                if (timeline is null)
                    return null;

                // SingleOrDefault gives null when no user matches, which becomes an empty display
                // name; if more than one user comes back it throws, and the catch below turns that
                // into a null result.
                var user = (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false)).SingleOrDefault();

                return Tuple.Create(
                    timelineKey,
                    user == null ? "" : user.DisplayName,
                    timeline.GetDeviceDisplayName(),
                    timeline.Schema.Type.Name
                );
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return null;
            }
        }

        private readonly ITimelineService _timelineService;
        private readonly IUserDatabase _userDatabase;
    }
}
