using Microsoft.Extensions.Hosting;

namespace Cyrerix.Services;

/// Common machinery for the fan-out services that push updates to open pages.
///
/// Each fan-out service supplies its subscribers through `Handlers`; this base
/// class queues notifications per (tenant, id) and invokes every subscriber
/// on a single background drain loop.
///
/// `UpdateFanout` delivers each (tenant, id) at most once per
/// `DebounceWindow`. The first event is delivered immediately, so a single
/// update pays no latency; further events that arrive while one is already
/// queued are absorbed into it.
public abstract class UpdateFanout
{
    /// Longest the fan-out waits on one subscriber before moving on. Beyond
    /// this the handler is abandoned and logged.
    public static readonly TimeSpan HandlerTimeout = TimeSpan.FromSeconds(2);

    /// Minimum gap between deliveries of the same (tenant, id).
    public static readonly TimeSpan DebounceWindow = TimeSpan.FromMilliseconds(500);

    private readonly Microsoft.Extensions.Logging.ILogger _log;
    private readonly string _name;
    private readonly CancellationToken _stopping;

    // Unbounded is safe: the reader sees at most one queued item per (tenant, id),
    // so the queue cannot grow much past the number of distinct live sources.
    private readonly System.Threading.Channels.Channel<(int TenantId, int Id)> _queue
        = System.Threading.Channels.Channel.CreateUnbounded<(int, int)>(
            new System.Threading.Channels.UnboundedChannelOptions { SingleReader = true });

    // Instant of the last *handled* delivery per (tenant, id). Only ever read and
    // written by the single drain loop, so deliveries cannot reorder.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(int, int), DateTime> _lastSent = new();

    // (tenant, id) that already has something queued, to coalesce.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(int, int), byte> _pending = new();

    private long _delivered;
    private long _coalesced;
    private long _timedOut;
    private long _failed;

    /// The subscriber list this service invokes on each flushed delivery.
    protected abstract System.Func<int, int, Task>[] Handlers { get; }

    /// <summary>
    /// The drain loop starts in the constructor. Handlers is first read only at the first delivery,
    /// but a derived class must have its handler list ready by then.
    /// </summary>
    protected UpdateFanout(Microsoft.Extensions.Logging.ILogger log, string name, IHostApplicationLifetime? lifetime = null)
    {
        _log = log;
        _name = name;
        // Without a lifetime the token never cancels, so the drain loop runs for the life of the
        // process.
        _stopping = lifetime?.ApplicationStopping ?? CancellationToken.None;
        _ = Task.Run(DrainAsync);
    }

    /// Records that (`tenantId`, `id`) changed. Returns at once; delivery happens
    /// on the drain loop and never waits for any subscriber, so a slow or dead
    /// page cannot consume time on the thread that was notified on.
    public Task NotifyAsync(int tenantId, int id)
    {
        var key = (tenantId, id);

        // While something is already queued for this key, the extra event is
        // counted and dropped: the queued delivery covers it.
        if (!_pending.TryAdd(key, 0))
        {
            Interlocked.Increment(ref _coalesced);
            return Task.CompletedTask;
        }

        // On an unbounded channel TryWrite fails only after the writer is completed, which this
        // class never does.
        _queue.Writer.TryWrite(key);
        return Task.CompletedTask;
    }

    /// Running delivery counters, for the diagnostics page.
    public (long Delivered, long Coalesced, long TimedOut, long Failed) Stats =>
        (Interlocked.Read(ref _delivered), Interlocked.Read(ref _coalesced),
         Interlocked.Read(ref _timedOut), Interlocked.Read(ref _failed));

    private async Task DrainAsync()
    {
        try
        {
            await foreach (var key in _queue.Reader.ReadAllAsync(_stopping))
            {
                await DeliverAsync(key);
            }
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
            // normal shutdown
        }
    }

    private async Task DeliverAsync((int TenantId, int Id) key)
    {
        try
        {
            // Hold the delivery back only if this id was delivered very
            // recently. A lone event still lands in milliseconds.
            if (_lastSent.TryGetValue(key, out var last))
            {
                // For example, with the last delivery 200 ms ago and a 500 ms window, this waits
                // 300 ms. A key with no entry, or one older than the window, is delivered at once.
                var wait = DebounceWindow - (DateTime.UtcNow - last);
                if (wait > TimeSpan.Zero)
                {
                    // The delay blocks the single drain loop, so a key inside its window also
                    // holds back every key queued behind it.
                    await Task.Delay(wait);
                }
            }

            // Clearing before delivery is deliberate: an event arriving *during*
            // delivery must be able to queue a follow-up rather than being
            // coalesced into a delivery that has already been snapshotted.
            _pending.TryRemove(key, out _);
            // The timestamp is recorded before the handlers run, so the next window is measured
            // from the start of this delivery.
            _lastSent[key] = DateTime.UtcNow;

            if (_stopping.IsCancellationRequested)
            {
                return;
            }

            var handlers = Handlers;
            if (handlers == null || handlers.Length == 0)
            {
                return;
            }

            // Subscribers run concurrently. Each is capped at HandlerTimeout, so one delivery
            // takes at most about two seconds.
            await Task.WhenAll(handlers.Select(h => InvokeAsync(h, key.TenantId, key.Id)));
            // This counts the delivery even when some subscribers timed out or failed; those have
            // their own counters.
            Interlocked.Increment(ref _delivered);

            // Keep the debounce table bounded. Entries are only useful for the
            // window after delivery, so anything older is dead weight.
            if (_lastSent.Count > 10_000)
            {
                PruneLastSent();
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{Name}: fan-out loop error", _name);
        }
    }

    private async Task InvokeAsync(Func<int, int, Task> handler, int tenantId, int id)
    {
        try
        {
            // A handler that never returns would stall the whole fan-out,
            // because every subscriber is invoked on it. Bound each one and
            // move on.
            var task = handler(tenantId, id);
            var finished = await Task.WhenAny(task, Task.Delay(HandlerTimeout));
            // The handler is not cancelled on timeout. It keeps running in the background while
            // the loop moves on.
            if (!ReferenceEquals(finished, task))
            {
                Interlocked.Increment(ref _timedOut);
                _log.LogWarning(
                    "{Name}: a subscriber took longer than {Timeout}s for id {Id} (tenant {TenantId}); not waiting",
                    _name, HandlerTimeout.TotalSeconds, id, tenantId);

                // Observe it whenever it does fault, so a genuinely broken
                // handler is still visible in the log.
                task.ContinueWith(
                    t => _log.LogDebug(t.Exception, "{Name}: late subscriber failed", _name),
                    TaskContinuationOptions.OnlyOnFaulted);
                return;
            }

            // The handler has already finished here, so this await only rethrows its exception
            // into the catch blocks below.
            await task;
        }
        catch (Exception ex) when (_stopping.IsCancellationRequested)
        {
            // A handler cancels its own page call during shutdown. Expected.
            _log.LogDebug(ex, "{Name}: subscriber failed during shutdown for id {Id} (tenant {TenantId})",
                _name, id, tenantId);
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _failed);
            _log.LogError(ex, "{Name}: subscriber failed for id {Id} (tenant {TenantId})",
                _name, id, tenantId);
        }
    }

    private void PruneLastSent()
    {
        var cutoff = DateTime.UtcNow - TimeSpan.FromMinutes(5);
        foreach (var entry in _lastSent)
        {
            if (entry.Value < cutoff)
            {
                _lastSent.TryRemove(entry.Key, out _);
            }
        }
    }
}
