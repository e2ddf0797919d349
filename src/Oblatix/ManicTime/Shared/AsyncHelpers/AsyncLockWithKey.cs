namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One asynchronous lock per key. With autoCompleteScheduledCountCall, a key's lock is dropped once no
/// one holds or waits for it.
/// </summary>
public class AsyncLockWithKey
{
    private readonly bool _autoCompleteScheduledCountCall;
    /// <summary>
    /// Count is the number of callers that hold this key's lock or are waiting for it.
    /// </summary>
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Count)> _locks = new();

    public AsyncLockWithKey(bool autoCompleteScheduledCountCall = false)
    {
        _autoCompleteScheduledCountCall = autoCompleteScheduledCountCall;
    }

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            // The count is raised before waiting, so a release cannot drop an entry that someone
            // is still waiting on.
            var entry = _locks.GetValueOrDefault(key, (Semaphore: new SemaphoreSlim(1, 1), Count: 0));
            _locks[key] = (entry.Semaphore, entry.Count + 1);
            semaphore = entry.Semaphore;
        }
        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A cancelled or failed wait never took the semaphore, so only the count is undone.
            Release(key, false);
            throw;
        }
        return new Releaser(() => Release(key, true));
    }

    private void Release(string key, bool held)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (held)
                entry.Semaphore.Release();
            // With the flag off, an entry stays at count 0 and its semaphore is reused the next
            // time.
            if (entry.Count == 1 && _autoCompleteScheduledCountCall)
                _locks.Remove(key);
            else
                _locks[key] = (entry.Semaphore, entry.Count - 1);
        }
    }

    private sealed class Releaser : IDisposable
    {
        private readonly Action _release;

        public Releaser(Action release)
        {
            _release = release;
        }

        public void Dispose() => _release();
    }
}
