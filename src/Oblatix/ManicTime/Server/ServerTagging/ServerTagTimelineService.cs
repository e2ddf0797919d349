using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>
/// A user's server tag timeline is the user's tag timeline that the server keeps: the one without a device.
/// </summary>
public class ServerTagTimelineService
{
    private readonly ITimelineService _timelineService;

    public ServerTagTimelineService(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
        .FirstOrDefault(t => t.OwnerId == ownerId && t.SchemaName == ChangeLogSchemas.Tag.Type.Name && t.DeviceName == null);
}
