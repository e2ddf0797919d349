namespace Oblatix.ManicTime.Shared.TimeProviders;

public static class TimeProviderExtensions
{
    /// <summary>
    /// The provider's UTC time as a DateTime of the given kind.
    /// </summary>
    public static DateTime GetUtcDateTimeNow(this TimeProvider timeProvider, DateTimeKind kind) =>
        DateTime.SpecifyKind(timeProvider.GetUtcNow().UtcDateTime, kind);
}
