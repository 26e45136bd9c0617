using System.Collections.Concurrent;

namespace Cyrerix.Services;

/// <summary>
/// Per-tenant async mutex: only one holder per tenant at a time. Tenants proceed
/// in parallel.
///
/// Acquire returns an IDisposable token; the SemaphoreSlim in the dictionary is
/// never disposed.
/// </summary>
public sealed class TenantLocks
{
    private readonly ConcurrentDictionary<int, SemaphoreSlim> _locks = new();

    public async Task<IDisposable> AcquireAsync(int tenantId, CancellationToken ct = default)
    {
        // Two racing callers may each build a semaphore, but GetOrAdd stores only one, and both
        // then wait on the stored instance.
        var sem = _locks.GetOrAdd(tenantId, _ => new SemaphoreSlim(1, 1));
        // If ct is cancelled while waiting, WaitAsync throws and nothing is held, so no Releaser
        // exists to release.
        await sem.WaitAsync(ct);
        return new Releaser(sem);
    }

    private sealed class Releaser : IDisposable
    {
        private SemaphoreSlim? _sem;
        private int _released;

        public Releaser(SemaphoreSlim sem) => _sem = sem;

        public void Dispose()
        {
            // Guard against accidental double-release
            if (Interlocked.Exchange(ref _released, 1) == 0)
                _sem!.Release();
        }
    }
}
