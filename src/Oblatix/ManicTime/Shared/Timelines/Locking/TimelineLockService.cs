using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

/// <summary>
/// One update lock per timeline key; a caller that cannot take it within the timeout gives up with
/// a TimeoutException.
/// </summary>
public class TimelineLockService
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var semaphore = _locks.GetOrAdd(timelineKey, _ => new SemaphoreSlim(1, 1));
        if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            throw new TimeoutException($"Timeline {timelineKey} is locked by another update.");
        return new Releaser(semaphore);
    }

    private sealed class Releaser : IDisposable
    {
        private readonly SemaphoreSlim _semaphore;

        public Releaser(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public void Dispose() => _semaphore.Release();
    }
}
