using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Entities;

namespace Oblatix.ManicTime.Shared.Timelines;

public record TimelineOwner(int UserId);

/// <summary>
/// The schema is kept by its type's name; the device is the computer that sends the timeline, none for
/// a timeline the server keeps. The tags are kept in the timeline's document.
/// </summary>
public class Timeline
{
    public string TimelineKey { get; init; } = "";

    public int OwnerId { get; init; }

    [JsonIgnore]
    public TimelineOwner Owner => new(OwnerId);

    public string SchemaName { get; init; } = "";

    public string? DeviceName { get; init; }

    public List<Tag> Tags { get; init; } = [];

    [JsonIgnore]
    public ChangeLogSchema Schema => new(SchemaName);

    public string GetDeviceDisplayName() => DeviceName ?? "";
}
