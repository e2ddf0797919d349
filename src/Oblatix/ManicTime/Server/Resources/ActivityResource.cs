namespace Oblatix.ManicTime.Server.Resources;

/// <summary>A legacy timeline's activity; TextData is XML with further values.</summary>
public class ActivityResource
{
    public string? DisplayName { get; set; }

    public string? TextData { get; set; }

    public DateTimeOffset StartTime { get; set; }

    public DateTimeOffset EndTime { get; set; }

    public string? GroupId { get; set; }

    public string? GroupListId { get; set; }

    public bool IsActive { get; set; }
}
