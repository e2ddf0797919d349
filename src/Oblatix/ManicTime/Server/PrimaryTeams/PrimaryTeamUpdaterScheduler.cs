using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Runs the updater once after the requested delay; a newer request before then replaces the older.
/// Runs never overlap. After StopAsync nothing more runs.
/// </summary>
public class PrimaryTeamUpdaterScheduler
{
    private readonly PrimaryTeamUpdater _primaryTeamUpdater;
    private readonly object _sync = new();
    private readonly SerialDisposable _pending = new();
    private Task _running = Task.CompletedTask;

    public PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater)
    {
        _primaryTeamUpdater = primaryTeamUpdater;
    }

    public void Schedule(TimeSpan delay) => _pending.Disposable = Schedulers.TaskPool.Schedule(delay, Run);

    /// <summary>
    /// Drops a waiting request and waits for a running update.
    /// </summary>
    public Task StopAsync()
    {
        lock (_sync)
        {
            _pending.Dispose();
            return _running;
        }
    }

    private void Run()
    {
        lock (_sync)
        {
            if (!_pending.IsDisposed)
                _running = _running.ContinueWith(_ => UpdateAsync(), TaskScheduler.Default).Unwrap();
        }
    }

    private async Task UpdateAsync()
    {
        try
        {
            await _primaryTeamUpdater.UpdateAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }
}
