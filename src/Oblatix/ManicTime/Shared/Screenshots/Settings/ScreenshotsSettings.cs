using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Where screenshots are kept and for how long; a null Dir is the Screenshots folder in the data
/// folder, a null Provider the default storage provider.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string? Dir, string? Provider, int? KeepDays, bool DeleteOlder);

public static class ScreenshotsSettingsExtensions
{
    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<ScreenshotsSettings>("ScreenshotsSettings") ?? new ScreenshotsSettings(false, null, null, null, false);

    public static void SetScreenshotsSettings(this GlobalAppSettingsUpdater updater, ScreenshotsSettings settings) =>
        updater.Set("ScreenshotsSettings", settings);

    /// <summary>
    /// Changes only Enabled; the folder and the keep-days limit stay.
    /// </summary>
    public static void SetScreenshotsEnabled(this GlobalAppSettingsUpdater updater, bool enabled) =>
        updater.SetScreenshotsSettings((updater.Get<ScreenshotsSettings>("ScreenshotsSettings") ?? new ScreenshotsSettings(false, null, null, null, false)) with { Enabled = enabled });
}
