using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId = null, CancellationToken cancellationToken = default);
}

public class TimelineService : ITimelineService
{
    private readonly DocumentDatabase _documents;

    public TimelineService(DocumentDatabase documents)
    {
        _documents = documents;
    }

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => _documents.GetAllAsync<Timeline>("timelines", cancellationToken);

    public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) => _documents.GetAsync<Timeline>($"timelines/{timelineKey}", cancellationToken);

    public async Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId = null, CancellationToken cancellationToken = default)
    {
        // Logged only after the delete completes; a delete that throws leaves no log line.
        await _documents.DeleteAsync($"timelines/{timelineKey}", cancellationToken).ConfigureAwait(false);
        // Example: key "abc", reason "cleanup", user 5 gives "Timeline abc deleted (cleanup, by
        // user 5)."; with no user the ", by user" part is left out.
        ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted ({reason}{(deletedByUserId == null ? "" : $", by user {deletedByUserId}")}).");
    }
}
