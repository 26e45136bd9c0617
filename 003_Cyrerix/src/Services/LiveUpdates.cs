using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace Cyrerix.Services;

/// <summary>
/// Runs a reload on the thread pool as often as reloads are allowed. Changes that arrive while a
/// reload is running are folded into the next one, so the result always reflects the latest state
/// without queuing a reload per event. <see cref="MinInterval"/> is the floor between reloads; a
/// reload that itself takes longer sets the pace.
/// </summary>
public sealed class LiveRefresh : IDisposable
{
    private readonly Func<Task> _reload;
    private readonly Action<Exception> _onError;
    private readonly TimeSpan _minInterval;
    private readonly CancellationTokenSource _cts = new();
    private readonly Lock _lock = new();
    private readonly CancellationToken _disposed;
    private bool _running;
    private bool _dirty;

    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(1);

    public LiveRefresh(Func<Task> reload, Action<Exception> onError, TimeSpan? minInterval = null)
    {
        _reload = reload;
        _onError = onError;
        _minInterval = minInterval ?? MinInterval;
        // The token is copied before the source can be disposed, so reading it afterwards does not
        // throw.
        _disposed = _cts.Token;
    }

    /// <summary>Asks for a reload. Returns at once; the reload happens on a thread-pool thread.</summary>
    public void Request()
    {
        lock (_lock)
        {
            if (_disposed.IsCancellationRequested)
                return;
            if (_running)
            {
                _dirty = true;
                return;
            }
            _running = true;
        }

        // The flag is set under the lock, so only one loop runs at a time and a request made while
        // it runs is never lost: the loop checks _dirty under the same lock before it stops.
        _ = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        while (true)
        {
            var started = Stopwatch.GetTimestamp();
            try
            {
                await _reload();
            }
            catch (Exception ex)
            {
                // A failure here affects nothing but this view, and there is no caller left to
                // hand it to: it has gone back to the browser already.
                if (_disposed.IsCancellationRequested)
                    break;
                _onError(ex);
            }

            var spent = Stopwatch.GetElapsedTime(started);
            try
            {
                // Waits the longer of the reload's own time and the floor: a 300 ms reload with a
                // 1 s floor waits 1 s, a 3 s reload waits 3 s.
                await Task.Delay(spent > _minInterval ? spent : _minInterval, _disposed);
            }
            catch (OperationCanceledException)
            {
                // Disposal cancels the delay and ends the loop; _running stays true, so later
                // requests are refused by the disposed check anyway.
                break;
            }

            lock (_lock)
            {
                // Clearing _running and deciding to stop happen in one locked step, so a Request
                // arriving just after either sees _running false and starts a new loop, or has
                // already set _dirty.
                if (!_dirty)
                {
                    _running = false;
                    break;
                }
                _dirty = false;
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Makes a second Dispose a no-op so the source is not cancelled or disposed twice.
            if (_disposed.IsCancellationRequested)
                return;
            _cts.Cancel();
        }

        _cts.Dispose();
    }
}

/// <summary>
/// Whether a request comes from this machine: from a loopback address, or from the same address
/// the connection arrived on.
/// </summary>
public static class LocalCaller
{
    public static bool IsLocal(HttpContext ctx) =>
        IsLocal(ctx.Connection.RemoteIpAddress, ctx.Connection.LocalIpAddress);

    public static bool IsLocal(System.Net.IPAddress? remote, System.Net.IPAddress? local)
    {
        if (remote is null)
            return false;

        // Kestrel reports an IPv4 peer as IPv4-mapped-IPv6 on a dual-stack listener, and that
        // form is neither IPAddress.IsLoopback nor equal to the local address.
        if (remote.IsIPv4MappedToIPv6)
            remote = remote.MapToIPv4();

        // Loopback is tested before the local address so a request is local even when the local
        // address is unknown.
        if (System.Net.IPAddress.IsLoopback(remote))
            return true;

        if (local is null)
            return false;
        if (local.IsIPv4MappedToIPv6)
            local = local.MapToIPv4();
        return remote.Equals(local);
    }
}
