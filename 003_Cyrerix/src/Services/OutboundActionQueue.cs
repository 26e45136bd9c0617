using System.Threading.Channels;

namespace Cyrerix.Services;

/// <summary>
/// Bounded log of rule actions that could not go out immediately — the
/// destination was slow or down. Rules mostly fire under load or during an
/// incident, which is exactly when a destination is likely to be slow; a
/// synchronous webhook then holds its rule for as long as it waits and the rule
/// can never fire again. Queueing detaches that: the action goes out regardless
/// of state, and the rule is not blocked behind a webhook.</summary>
/// <remarks>Bounded, and full drops the oldest rather than growing without limit
/// or spawning a task per action.</remarks>
public sealed class OutboundActionQueue : BackgroundService
{
    public const int DefaultCapacity = 2000;
    public const int DefaultWorkers = 8;

    private readonly Channel<Func<CancellationToken, Task>> _channel;
    private readonly int _workers;
    private readonly int _capacity;
    private int _outstanding;
    private readonly ILogger<OutboundActionQueue> _log;
    private long _dropped, _completed, _failed, _lastDropTicks;

    public OutboundActionQueue(IConfiguration config, ILogger<OutboundActionQueue> log)
    {
        _log = log;
        // A configured capacity below 16 is raised to 16. If the setting is absent, the capacity
        // is 2000.
        _capacity = Math.Max(16, config.GetValue("Rules:OutboundQueueCapacity", DefaultCapacity));
        // The worker count is kept within 1–64. A setting of 0 runs one worker, and 100 runs 64.
        _workers = Math.Clamp(config.GetValue("Rules:OutboundWorkers", DefaultWorkers), 1, 64);
        // With DropOldest a write never fails for lack of room. The oldest item is evicted and
        // handed to OnDropped, so TryWrite refuses only after the writer is completed. Several
        // workers read and many callers write, so neither side is single.
        _channel = Channel.CreateBounded<Func<CancellationToken, Task>>(
            new BoundedChannelOptions(_capacity)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = false,
                SingleWriter = false
            }, _ => OnDropped());
    }
    /// <summary>The most actions that can be queued — configurable, 2000 by default.</summary>
    public int Capacity => _capacity;

    /// <summary>Actions discarded because the queue was full when a newer one
    /// arrived.</summary>
    public long Dropped => Interlocked.Read(ref _dropped);

    /// <summary>Most recent drop, or null. Exposed so the status panel can show
    /// when the queue last overflowed — a slow receiver is the usual reason, and
    /// "recently" is what distinguishes it from one that's still happening.</summary>
    public DateTime? LastDropUtc
    {
        get { var t = Interlocked.Read(ref _lastDropTicks); return t > 0 ? new DateTime(t, DateTimeKind.Utc) : null; }
    }
    public long Completed => Interlocked.Read(ref _completed);
    public long Failed => Interlocked.Read(ref _failed);
    public int Pending => _channel.Reader.Count;

    /// <summary>Queued plus being worked on. The honest measure of how big the
    /// queue is: Pending alone drops each time a worker picks an item up, long
    /// before its webhook finishes — a destination that takes ten seconds looks
    /// like an idle queue while every worker is still waiting on it.</summary>
    public int Outstanding => Volatile.Read(ref _outstanding);

    /// <summary>False during shutdown — the caller should do the work itself rather
    /// than lose it. Goes false as shutdown begins: the channel completes before
    /// BackgroundService.StopAsync runs, so this flips while existing items are
    /// still draining. New enqueues during that window are refused.</summary>
    public bool TryEnqueue(Func<CancellationToken, Task> work)
    {
        // The item is counted before the write. A worker may dequeue and decrement as soon as
        // TryWrite returns, and counting afterwards would let Outstanding dip below the true
        // figure.
        Interlocked.Increment(ref _outstanding);
        if (_channel.Writer.TryWrite(work))
            return true;
        // This is reached only once the writer is completed, so it undoes the count for an item
        // that never entered.
        Interlocked.Decrement(ref _outstanding);
        return false;
    }

    private void OnDropped()
    {
        // Zero ticks is the "never dropped" value that LastDropUtc tests for.
        Interlocked.Exchange(ref _lastDropTicks, DateTime.UtcNow.Ticks);
        Interlocked.Decrement(ref _outstanding);   // it will never run
        var n = Interlocked.Increment(ref _dropped);
        // Logs the first drop and then every hundredth (1, 100, 200, …), so a sustained overflow
        // leaves a trail without one log line per action.
        if (n == 1 || n % 100 == 0)
            _log.LogWarning("Outbound action queue is full ({Capacity}); {Dropped} action(s) dropped so far", _capacity, n);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var workers = Enumerable.Range(0, _workers).Select(_ => WorkerAsync(stoppingToken)).ToArray();
        await Task.WhenAll(workers);
    }

    private async Task WorkerAsync(CancellationToken ct)
    {
        try
        {
            // The loop ends once the writer is completed and the channel is empty, and throws when
            // the token is cancelled. The finally decrements even when an action fails, so
            // Outstanding returns to zero and the drain loop in StopAsync can exit.
            await foreach (var work in _channel.Reader.ReadAllAsync(ct))
                try { await RunAsync(work, ct); }
                finally { Interlocked.Decrement(ref _outstanding); }
        }
        catch (OperationCanceledException) { /* shutting down */ }
    }

    private async Task RunAsync(Func<CancellationToken, Task> work, CancellationToken ct)
    {
        // Failures are counted and logged, never rethrown, so one bad destination cannot stop a
        // worker. A cancellation not caused by the stopping token, such as a timeout inside the
        // action, counts as a failure.
        try
        {
            await work(ct);
            Interlocked.Increment(ref _completed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { /* shutting down */ }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _failed);
            _log.LogWarning(ex, "Outbound rule action failed");
        }
    }

    /// <summary>How long shutdown waits for the queue to empty before giving up on
    /// what is left.</summary>
    static readonly TimeSpan DrainBudget = TimeSpan.FromSeconds(10);

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Completing the writer first makes TryEnqueue refuse new work at once, while queued items
        // keep flowing to workers.
        _channel.Writer.TryComplete();
        // base.StopAsync cancels ExecuteAsync's token, after which workers break
        // out of their loop before the queue has emptied and an in-flight webhook
        // cannot finish its request. Drain first.
        var pending = Outstanding;
        if (pending > 0)
            _log.LogInformation("Outbound action queue draining {Pending} item(s)", pending);
        using var drain = new CancellationTokenSource(DrainBudget);
        try
        {
            // Polls every 50 ms for at most DrainBudget (10 s). The continuation swallows the
            // Delay's cancellation, so the end of the budget exits through the loop condition.
            while (Outstanding > 0 && !drain.IsCancellationRequested)
                await Task.Delay(50, drain.Token).ContinueWith(_ => { }, TaskScheduler.Default);
        }
        catch (OperationCanceledException) { }
        // Anything still outstanding after the budget sees its token cancelled here.
        await base.StopAsync(cancellationToken);
    }
}
