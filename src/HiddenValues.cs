/// <summary>
/// Hidden strings and numbers of the program. Their values are not part of this source: text comes
/// back empty, as LicenseMessages already does, and a hidden number ends the job that needs it.
/// </summary>
internal static class LocalizedText
{
    internal static string ywn(int id) => string.Empty;

    internal static string GetString(int id) => string.Empty;
}

internal static class StateMaskHelper
{
    internal static int ywt(int id) => throw new NotSupportedException($"Hidden value {id} is not available.");
}

/// <summary>
/// Hidden helpers over settings DTOs; they leave their argument as it is.
/// </summary>
internal static class cck
{
    internal static void yol(object? settings)
    {
    }

    internal static void yok(object? settings, bool includeSecrets)
    {
    }
}
