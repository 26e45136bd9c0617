using Microsoft.Extensions.Logging;

namespace Cyrerix.Services.Monitoring;

/// <summary>
/// The loop under every background job: do the pass, then confirm you are
/// still there, then wait out the interval.
///
/// One broken pass does not take the loop with it; <see cref="OperationCanceledException"/>
/// while stopping is the only exit that is allowed to happen. The loop is counted in <see cref="ServiceLiveness"/>
/// whenever a registry is supplied, so a loop that is still looping but no longer
/// completing its pass goes stale.
/// </summary>
public static class ResilientLoop
{
    /// <param name="expected">
    /// The interval the registry judges the loop by, when it differs from
    /// <paramref name="interval"/>.
    /// </param>
    public static async Task RunAsync(string name, LoopImportance importance, TimeSpan interval,
                                Func<CancellationToken, Task> pass, ILogger log,
                                CancellationToken stopping, ServiceLiveness? liveness = null,
                                TimeProvider? clock = null, TimeSpan startDelay = default,
                                TimeSpan? expected = default)
    {
        // The same clock drives the delays here, so a test clock passed in both places advances
        // loop and registry together.
        clock ??= TimeProvider.System;

        // Register before the first delay, not when the pass first beats, so a
        // loop that is still waiting out its start delay is already counted.
        liveness?.Register(name, expected ?? interval, importance, startDelay);

        try
        {
            // With a zero or negative start delay, the first pass runs at once; the registry also
            // treats negatives as zero.
            if (startDelay > TimeSpan.Zero && !await DelayAsync(startDelay, clock, stopping)) { return; }

            while (!stopping.IsCancellationRequested)
            {
                try
                {
                    await pass(stopping);
                    liveness?.Beat(name);
                }
                catch (OperationCanceledException) when (stopping.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Does not beat: a loop whose passes keep failing must go stale.
                    liveness?.Failed(name);
                    // The reported wait is the actual delay interval, not the expected interval
                    // the registry judges by.
                    log.LogError(ex, "Background loop {Loop}: a pass failed; the next one runs in {Seconds} s",
                                 name, interval.TotalSeconds);
                }

                // The interval is waited after every pass, failed or not, so a failing pass never
                // makes the loop spin.
                if (!await DelayAsync(interval, clock, stopping)) { return; }
            }
        }
        finally
        {
            // A stopped loop is not a stale one: shutting the host down must
            // not be what makes it look unhealthy.
            liveness?.Unregister(name);
        }
    }

    private static async Task<bool> DelayAsync(TimeSpan delay, TimeProvider clock, CancellationToken stopping)
    {
        try
        {
            await Task.Delay(delay, clock, stopping);
            return true;
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            return false;
        }
    }
}
