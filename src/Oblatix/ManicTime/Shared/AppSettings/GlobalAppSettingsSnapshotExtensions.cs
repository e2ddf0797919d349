namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The server's own settings, each read under the key named after its getter.
/// </summary>
public static class GlobalAppSettingsSnapshotExtensions
{
    public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) => ResolveDir(snapshot.Get<string>("DataDir") ?? "Data");

    public static string LogsDir(this IGlobalAppSettingsSnapshot snapshot) => ResolveDir(snapshot.Get<string>("LogsDir") ?? "Logs");

    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<DateTime?>("MinActivityDate");

    public static string Url(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("Url") ?? "http://localhost:8080";

    public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("AuthenticationType") ?? "ManicTime";

    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("MultitenancyEnabled");

    /// <summary>
    /// Relative folders resolve against the program's folder.
    /// </summary>
    private static string ResolveDir(string dir) => Path.GetFullPath(dir, Path.GetDirectoryName(MainAssembly.Current.Location)!);
}
