/*
 * Publishes rule-scheduler figures as two histograms that the scheduler pushes into, and exposes
 * write-buffer, retention, loop and disk state through observable instruments whose callbacks read
 * the live objects only when a listener collects. All instruments hang off one meter created with
 * the instance; a null dependency just leaves its instruments out. Disposing the instance disposes
 * that meter and stops every instrument.
 */
using System.Diagnostics.Metrics;

namespace Cyrerix.Services.Monitoring;

/// <summary>
/// Metrics through <see cref="System.Diagnostics.Metrics"/>: they run even without a collector,
/// so counting costs nothing; once one is connected, OpenTelemetry hooks into the same meter.
/// </summary>
public sealed class CyrerixMetrics : IDisposable
{
    /// <summary>
    /// Listeners such as OpenTelemetry subscribe by this name, so renaming it silently disconnects
    /// them.
    /// </summary>
    public const string MeterName = "Cyrerix";

    /// <summary>Exposed for tests.</summary>
    internal Meter Meter => _meter;

    private readonly Meter _meter = new(MeterName, AppInfo.Version);
    private readonly Histogram<double> _rulePassDuration;
    private readonly Histogram<int> _rulePassEvaluations;

    /// <summary>
    /// The gauges are optional, so the tests can build the instance without the whole service
    /// stack behind it.
    /// </summary>
    public CyrerixMetrics(
        WriteBuffer? writeBuffer = null,
        RetentionService? retention = null,
        ServiceLiveness? liveness = null,
        DiskSpaceMonitor? disk = null,
        TimeProvider? clock = null)
    {
        // Only the retention age gauge reads the clock; a test can pass a fake provider to control
        // that age.
        clock ??= TimeProvider.System;
        _rulePassDuration = _meter.CreateHistogram<double>("cyrerix.rule_scheduler.pass.duration", "s", "Duration of one pass of the rule scheduler");
        _rulePassEvaluations = _meter.CreateHistogram<int>("cyrerix.rule_scheduler.pass.evaluations", "{evaluation}", "Rule conditions evaluated in one pass of the rule scheduler");

        if (writeBuffer != null)
        {
            _meter.CreateObservableGauge("cyrerix.write_buffer.pending", () =>
            {
                // The tuple is read once per collection, so the three tagged values come from the
                // same read.
                var (raw, normalized, sensors) = writeBuffer.Pending;
                return new[]
                {
                    new Measurement<int>(raw, new KeyValuePair<string, object?>("stream", "raw")),
                    new Measurement<int>(normalized, new KeyValuePair<string, object?>("stream", "normalized")),
                    new Measurement<int>(sensors, new KeyValuePair<string, object?>("stream", "sensors")),
                };
            }, "{row}", "Rows waiting in the write buffer");
            // An observable counter reports running totals, so GetDropCounts must return
            // cumulative counts; the backend derives the rate from the totals.
            _meter.CreateObservableCounter("cyrerix.write_buffer.dropped", () =>
            {
                var (raw, normalized) = writeBuffer.GetDropCounts();
                return new[]
                {
                    new Measurement<long>(raw, new KeyValuePair<string, object?>("stream", "raw")),
                    new Measurement<long>(normalized, new KeyValuePair<string, object?>("stream", "normalized")),
                };
            }, "{row}", "Rows the write buffer gave up (buffer full, or a row the database refuses)");
            _meter.CreateObservableCounter("cyrerix.write_buffer.flush_failures", () => writeBuffer.FlushFailures,
                "{flush}", "Write-buffer flushes that failed and were put back");
        }

        if (retention != null)
        {
            // A gauge aging in minutes is the default alarm for a loop that no longer completes a pass.
            _meter.CreateObservableGauge("cyrerix.retention.last_run.age", () =>
            {
                // Until retention has run once, the callback yields no measurement, so the gauge
                // is absent rather than reading zero.
                var last = retention.LastResult;
                // Example: a run at 12:00:00 read at 12:05:30 gives 330; a start time later than
                // the clock is clamped to 0.
                return last == null
                    ? Array.Empty<Measurement<double>>()
                    : new[] { new Measurement<double>(Math.Max(0, (clock.GetUtcNow().UtcDateTime - last.RanAtUtc).TotalSeconds)) };
            }, "s", "Time since the last retention run started");
        }

        if (liveness != null)
        {
            // Each collection takes a fresh snapshot and emits one value per loop, tagged with its
            // name.
            _meter.CreateObservableGauge("cyrerix.loop.age", () => liveness.Snapshot().Select(l => new Measurement<double>(
                l.Age.TotalSeconds, new KeyValuePair<string, object?>("loop", l.Name))),
                "s", "Time since a background loop last completed a pass");
        }

        if (disk != null)
        {
            // When FreeBytes returns null the gauge emits nothing for that collection instead of a
            // false zero.
            _meter.CreateObservableGauge("cyrerix.disk.free", () => disk.FreeBytes() is { } free
                ? new[] { new Measurement<long>(free) }
                : Array.Empty<Measurement<long>>(),
                "By", "Free space on the volume of the data directory");
        }
    }

    /// <summary>One pass of the rule scheduler and the rule conditions it evaluated.</summary>
    public void RuleSchedulerPass(TimeSpan duration, int evaluations)
    {
        // Recorded as fractional seconds to match the "s" unit, so 250 ms becomes 0.25.
        _rulePassDuration.Record(duration.TotalSeconds);
        _rulePassEvaluations.Record(evaluations);
    }

    public void Dispose() => _meter.Dispose();
}
