namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>An activity's time span; valid when it does not end before it starts.</summary>
public record ActivityTimeInterval(DateTimeOffset StartTime, DateTimeOffset EndTime)
{
    public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset startTime, DateTimeOffset endTime) =>
        endTime < startTime ? null : new ActivityTimeInterval(startTime, endTime);

    public KeyValuePair<string, object?> CreateFieldValue() => new("timeInterval", this);
}
