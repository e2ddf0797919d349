/// <summary>
/// Shared, assignable message strings from which the file license provider builds its read and
/// write failure logs and its fallback product name.
/// </summary>
internal static class LicenseMessages
{
    public static string ReadFailedFormat = string.Empty;
    public static string ReadFailedLogFormat = string.Empty;
    public static string NotificationPrefix = string.Empty;
    public static string StatusMessage = string.Empty;
    public static string DefaultProductName = string.Empty;
    public static string WriteFailedFormat = string.Empty;
    public static string WriteFailedLogFormat = string.Empty;
}
