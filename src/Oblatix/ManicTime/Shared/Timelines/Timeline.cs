using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Entities;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// The schema is kept by its type's name; the device is the computer that sends the timeline, none for
/// a timeline the server keeps. The tags are kept in the timeline's document.
/// </summary>
public partial class Timeline
{
    public string SchemaName { get; init; } = "";

    public string? DeviceName { get; init; }

    public List<Tag> Tags { get; init; } = [];

    [JsonIgnore]
    public ChangeLogSchema Schema => new(SchemaName);

    public string GetDeviceDisplayName() => DeviceName ?? "";
}
