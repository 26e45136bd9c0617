using System.Collections.Concurrent;
using System.Diagnostics;

namespace Cyrerix.Services;

/// <summary>
/// The per-page-builder lifecycle for one full-page rebuild. Each section's slow read
/// runs on the ThreadPool so the Blazor circuit pushes the skeleton to the client first;
/// the result then applies the moment it lands, each section on its own, and its timing
/// joins the others in the summary line. A section erroring reports under its name, and
/// the rest still land.
///
/// Begin restarts the timings and the clock, but not while sections are still in
/// flight, so a refetch arriving while the page is still loading can't reset the
/// timings out from under the sections already landing.
///
/// The slow read runs on the pool but the apply and the onDone run through the invoke
/// callback on the circuit.
/// </summary>
public sealed class SectionLoader : IDisposable
{
    private readonly string _page;
    private readonly ILogger _log;
    private readonly Func<Action, Task> _invoke;
    private readonly Action<Exception, string> _onError;
    /// <summary>
    /// Concurrent because sections record timings from pool threads while LogSummary and Begin may
    /// read or clear them.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _timings = new();
    private readonly CancellationTokenSource _disposed = new();
    private long _started;
    private int _inFlight;

    public SectionLoader(string page, ILogger log,
        Func<Action, Task> invoke, Action<Exception, string> onError)
    {
        _page = page; _log = log; _invoke = invoke; _onError = onError;
        // Started at construction so a summary logged before any Begin still measures from a real
        // point.
        _started = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Restarts the timings, starting the clock the next sections share. A no-op while
    /// a load is still in flight, so a refetch arriving before the previous one landed
    /// can't clear the timings the in-flight sections are recording, and so their
    /// timings run from the whole load, not from the latest restart.
    /// </summary>
    public void Begin()
    {
        // The in-flight count is touched with Interlocked from pool threads, so it is read with
        // Volatile here.
        if (Volatile.Read(ref _inFlight) > 0) return;
        _timings.Clear();
        _started = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Counts a section in until it applies or errors, so Begin won't restart the
    /// timings it is about to time.
    /// </summary>
    public async Task Section<T>(string name, Func<Task<T>> fetch, Action<T> apply, Action? onDone = null)
    {
        // Counted before anything awaits so a Begin racing this call already sees the section in
        // flight.
        Interlocked.Increment(ref _inFlight);
        try { await RunSection(name, fetch, apply, onDone).ConfigureAwait(false); }
        finally { Interlocked.Decrement(ref _inFlight); }
    }

    /// <summary>
    /// Runs one section: the slow read off the circuit's synchronization context, then
    /// the result applied once, on the circuit, unless the loader was disposed. A clean
    /// landing applies; an error reports under the section's name and still runs
    /// onDone, so the rest of the page lands.
    /// </summary>
    private async Task RunSection<T>(string name, Func<Task<T>> fetch, Action<T> apply, Action? onDone)
    {
        // The default value is never applied: apply runs only when ok was set by a completed
        // fetch.
        T result = default!;
        var ok = false;
        try
        {
            // ConfigureAwait(false) so a fast read's continuation runs on the pool
            // rather than bouncing straight back to the circuit's synchronization
            // context; the result still comes back there, via _invoke.
            result = await Task.Run(fetch, _disposed.Token).ConfigureAwait(false);
            ok = true;
        }
        catch (OperationCanceledException) when (_disposed.IsCancellationRequested) { return; }
        // The read runs on the pool while the disposed token is how the
        // result is dropped once the page goes away.
        catch (Exception e) when (!_disposed.IsCancellationRequested) { _onError(e, $"{_page}.{name}"); }
        // Measured from the shared start, not the section's own start, so the summary shows when
        // each section landed within the whole load.
        _timings[name] = (long)Stopwatch.GetElapsedTime(_started).TotalMilliseconds;
        // Checked again because the page may have been disposed while the read ran.
        if (_disposed.IsCancellationRequested) return;
        // A dispatch to a page that is gone fails with one of these, so they are a
        // dropped landing, logged rather than surfaced as unobserved.
        try { await _invoke(() =>
        {
            // Apply and onDone run together in one dispatch, so no render sees rows applied with
            // the loading flag still set.
            if (ok) apply(result);
            onDone?.Invoke();
        }).ConfigureAwait(false); }
        catch (Exception e) when (e is ObjectDisposedException or OperationCanceledException or InvalidOperationException)
        {
            // The page is gone, so the apply and onDone may never have run;
            // say so rather than leaving nothing in the logs.
            _log.LogDebug(e, "{Page}.{Section}: result dropped, the page is gone", _page, name);
        }
        // Our code on the landing: an apply or onDone that throws must surface, not
        // vanish into the discarded invoke task.
        catch (Exception e) { _onError(e, $"{_page}.{name}"); }
    }

    /// <summary>
    /// Awaits every section started for the page, failing only if a section lets an error escape
    /// the handling above.
    /// </summary>
    public Task WhenAll(params Task[] sections) => Task.WhenAll(sections);

    /// <summary>
    /// One line for the load: its sections overlap on the server, so this shows where
    /// the time actually goes, each section's timing ordered from fastest to slowest.
    /// </summary>
    public void LogSummary(string what, object? id = null)
    {
        // Total is the whole span since the start, which with overlapping sections is less than
        // the sum of their timings.
        var total = (long)Stopwatch.GetElapsedTime(_started).TotalMilliseconds;
        _log.LogInformation("{Page} {Id}: {What} in {Total} ms: {Timings}",
            _page, id, what, total,
            string.Join(", ", _timings.OrderBy(t => t.Value).Select(t => $"{t.Key} {t.Value} ms")));
    }

    /// <summary>
    /// Cancels the disposed token, so sections still in flight drop their results.
    /// </summary>
    public void Dispose() => _disposed.Cancel();
}
