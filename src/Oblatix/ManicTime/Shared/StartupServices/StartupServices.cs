using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices;

public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

public sealed class StartupServiceStartResult
{
    public static readonly StartupServiceStartResult Success = new();
}

/// <summary>
/// Starts every startup service in registration order (storage first) and stops the started ones
/// in reverse order.
/// </summary>
public class StartupServiceController
{
    private readonly IEnumerable<IStartupService> _services;
    private readonly Stack<IStartupService> _started = new();

    public StartupServiceController(IEnumerable<IStartupService> services)
    {
        _services = services;
    }

    public async Task StartAllServicesAsync(CancellationToken cancellationToken)
    {
        foreach (var service in _services)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await service.StartAsync(cancellationToken).ConfigureAwait(false);
            _started.Push(service);
        }
    }

    /// <summary>
    /// Each service gets at most the given time; one that fails or times out is logged and the
    /// rest still stop.
    /// </summary>
    public async Task StopAllServicesAsync(TimeSpan timeoutPerService, CancellationToken cancellationToken)
    {
        while (_started.TryPop(out var service))
        {
            try
            {
                await service.StopAsync(cancellationToken).WaitAsync(timeoutPerService, cancellationToken).ConfigureAwait(false);
                ApplicationLog.WriteInfo($"Stopped {service.GetType().Name}.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                ApplicationLog.WriteError(ex);
            }
        }
    }
}
