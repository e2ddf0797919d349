using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Screenshots live in the Screenshots folder of the data folder, one folder per user id.
/// </summary>
public class ScreenshotsDiagnosticsService
{
    private readonly GlobalAppSettings _globalAppSettings;

    public ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(_globalAppSettings.GetSnapshot().DataDir(), "Screenshots", userId);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        return Task.CompletedTask;
    }
}
