using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.Screenshots;

/// <summary>
/// Selects where screenshots are stored; LocalDisk, a folder, is the one provider.
/// </summary>
public class ScreenshotStorageConfigurationService : IStartupService
{
    /// <summary>
    /// Settable static shared by every instance; LocalDisk is the only value StartAsync accepts.
    /// </summary>
    public static string DefaultProviderName { get; set; } = "LocalDisk";

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Any other name, null included, fails startup here with NotSupportedException, so the
        // name must be set before StartAsync runs.
        if (DefaultProviderName != "LocalDisk")
            throw new NotSupportedException($"Screenshot storage provider {DefaultProviderName} is not supported.");
        ApplicationLog.WriteInfo($"Screenshot storage: {DefaultProviderName}");
        return Task.FromResult(StartupServiceStartResult.Success);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
