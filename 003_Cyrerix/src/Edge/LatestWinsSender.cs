using Microsoft.Extensions.Logging;

namespace Cyrerix.Edge;

/// <summary>
/// Sends the newest snapshot and never a queue of stale ones: while one is being sent, a new one
/// replaces whatever waits behind it. An analysed snapshot has most of its worth in being the most
/// recent one — showing it late is showing the past one.
/// </summary>
internal sealed class LatestWinsSender(Func<byte[], Task> send, ILogger log, Guid token)
{
    private readonly Lock _gate = new();
    private bool _inFlight;
    /// <summary>
    /// At most one analysed build waits; plain snapshots never wait here.
    /// </summary>
    private Func<byte[]>? _pending;
    private long _dropped;
    private long _replaced;

    /// <summary>Snapshots not sent because one was already in flight. Diagnostics.</summary>
    public long Dropped => Interlocked.Read(ref _dropped);

    /// <summary>Analysed snapshots superseded by a newer one before they were sent. Diagnostics.</summary>
    public long Replaced => Interlocked.Read(ref _replaced);

    public bool Busy { get { lock (_gate) return _inFlight; } }

    /// <summary>Sends a raw, never analysed snapshot — the known-good fallback.</summary>
    public void Offer(byte[] jpeg)
    {
        lock (_gate)
        {
            // A plain snapshot is dropped rather than queued when busy, and it does not replace a
            // pending analysed one.
            if (_inFlight)
            {
                var dropped = Interlocked.Increment(ref _dropped);
                if (dropped == 1 || dropped % 100 == 0)
                {
                    log.LogDebug("[{Token}] Snapshot dropped: the previous one is still being sent ({Dropped} dropped so far).",
                        token.ToString()[..8], dropped);
                }
                return; // plain snapshots simply go out again on the next interval
            }
            _inFlight = true;
        }
        _ = RunAsync(() => EdgeFraming.Frame(EdgeFrameFlags.Snapshot, jpeg));
    }

    /// <summary>
    /// Sends an analysed snapshot, building the framed bytes lazily — the build is a decode and an
    /// encode with annotations that turned out to be pointless if a newer snapshot arrives first.
    /// The build runs on whichever thread picks the image up; it has to be safe to run there.
    /// </summary>
    public void OfferAnalysed(Func<byte[]> build)
    {
        lock (_gate)
        {
            if (_inFlight)
            {
                if (_pending is not null)
                {
                    Interlocked.Increment(ref _replaced);
                    log.LogDebug("[{Token}] Analysed snapshot replaced by a newer one before it could be sent.",
                        token.ToString()[..8]);
                }

                // The newer build replaces the older one; the older one is never built, so its
                // decode and encode cost is skipped.
                _pending = build;
                return;
            }
            _inFlight = true;
        }
        _ = RunAsync(build);
    }

    private async Task RunAsync(Func<byte[]> first)
    {
        Func<byte[]>? next = first;
        while (next is not null)
        {
            try
            {
                // The build runs here, outside the lock. An exception thrown while building is
                // logged like a failed send, and the loop carries on.
                await send(next());
            }
            // The connection is gone: the reconnect loop takes over and the next snapshot reaches the
            // new connection. Real failures are logged rather than swallowed.
            catch (Exception ex) when (ex is System.Net.WebSockets.WebSocketException
                or ObjectDisposedException or InvalidOperationException)
            {
                log.LogDebug(ex, "[{Token}] Snapshot not sent: connection closed.", token.ToString()[..8]);
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "[{Token}] Snapshot not sent.", token.ToString()[..8]);
            }

            // Taking the pending build and clearing _inFlight happen under one lock, so an offer
            // arriving in between either gets queued or starts its own run, never both.
            lock (_gate)
            {
                next = _pending;
                _pending = null;
                if (next is null)
                {
                    _inFlight = false;
                }
            }
        }
    }
}
