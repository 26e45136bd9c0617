using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Cyrerix.Data;
using Cyrerix.Services.Monitoring;

namespace Cyrerix.Services;

// Health check for the service and its storage.
//
// Unhealthy is reserved for "the service cannot do its job at all" (database or blob
// store unreachable). Degradation conditions — dropped events, failing flushes — are
// surfaced as Degraded so an orchestrator can distinguish a sick process from a
// healthy-but-overloaded one.
public sealed class CyrerixHealthCheck(
    IDbContextFactory<ApplicationDbContext> dbFactory,
    HeartbeatService heartbeat,
    BlobStorageService blobs,
    WriteBuffer writeBuffer,
    OutboundActionQueue outbound,
    ListenerStatus listeners,
    DiskSpaceMonitor disk,
    IHostApplicationLifetime lifetime) : IHealthCheck
{
    // How recently a drop must have been to still count as "unhealthy right now".
    internal static readonly TimeSpan DropMemory = TimeSpan.FromHours(1);

    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken ct = default)
    {
        var data = new Dictionary<string, object>();
        var degraded = new List<string>();

        // Database reachable? Cheapest possible query.
        try
        {
            // The context is disposed on every path, including the early Unhealthy return.
            using var db = await dbFactory.CreateDbContextAsync(ct);
            await db.Database.ExecuteSqlRawAsync("SELECT 1", ct);
            data["database"] = "connected";
        }
        catch (Exception ex)
        {
            data["database"] = "unreachable";
            // This returns immediately, so the data holds only the database entry and later checks
            // never run.
            return HealthCheckResult.Unhealthy("SQLite database is unreachable", ex, data);
        }

        // Blob store reachable?
        try
        {
            blobs.Ping();
            data["blob_store"] = "connected";
        }
        catch (Exception ex)
        {
            data["blob_store"] = "unreachable";
            // Only the database and blob-store entries are in the data at this point.
            return HealthCheckResult.Unhealthy("LiteDB blob store is unreachable", ex, data);
        }

        // Listener task states. A failed background listener is a hard failure: the
        // process is running but not delivering the intake it's there to provide.
        foreach (var entry in listeners.All)
        {
            // Every listener's state is recorded before the failure check, so an Unhealthy result
            // still shows all of them.
            data[$"listener_{entry.Name}"] = entry.Detail is null
                ? entry.State.ToString()
                : $"{entry.State}: {entry.Detail}";
        }

        // Any Failed listener escalates the whole report to Unhealthy, regardless of
        // buffer / queue / disk state — those become irrelevant when intake is dead.
        var failed = listeners.Failed.Select(l => l.Name).ToList();
        // The failed names are joined into the message, for example "Listener(s) failed to start:
        // a, b".
        if (failed.Count > 0)
            return HealthCheckResult.Unhealthy(
                "Listener(s) failed to start: " + string.Join(", ", failed),
                data: data);

        // Events are being dropped (buffer at capacity).
        var (droppedRaw, droppedNorm) = writeBuffer.GetDropCounts();
        data["write_buffer_dropped_raw"] = droppedRaw;
        data["write_buffer_dropped_norm"] = droppedNorm;
        data["write_buffer_flush_failures"] = writeBuffer.FlushFailures;
        data["write_buffer_failing_flushes"] = writeBuffer.ConsecutiveFlushFailures;

        // A drop counts only while it is under DropMemory old. A single drop 59 minutes ago still
        // degrades the report, and one from 61 minutes ago does not. The running totals above stay
        // in the data either way.
        if (writeBuffer.LastDropUtc is { } lastDrop &&
            DateTime.UtcNow - lastDrop < DropMemory)
        {
            degraded.Add("write buffer dropped events");
        }
        // A single failed flush is tolerated. Degraded starts at the second failure in a row, so
        // one transient error does not flip the status.
        if (writeBuffer.ConsecutiveFlushFailures >= 2)
        {
            degraded.Add("write buffer cannot flush");
        }

        // Notification queue.
        data["outbound_queue_pending"] = outbound.Pending;
        data["outbound_queue_dropped"] = outbound.Dropped;
        data["outbound_queue_failed"] = outbound.Failed;
        // This uses the same one-hour window as DropMemory, but written as a literal, so changing
        // DropMemory does not change it.
        if (outbound.LastDropUtc is { } lastQueueDrop &&
            DateTime.UtcNow - lastQueueDrop < TimeSpan.FromHours(1))
        {
            degraded.Add("outbound notifications dropped");
        }

        // Disk headroom on the data volume. Critical escalates to Unhealthy once the
        // application has started.
        var (diskLevel, freeBytes) = disk.Check();
        if (freeBytes is not null) data["disk_free_bytes"] = freeBytes.Value;
        data["disk_low_below_bytes"] = disk.ThresholdBytes;

        if (diskLevel == DiskLevel.Critical)
        {
            // Before the application has started, a Critical disk level is reported only as
            // Degraded further down, so an orchestrator probing during startup does not see
            // Unhealthy. Once ApplicationStarted has fired, Critical returns Unhealthy here.
            if (lifetime.ApplicationStarted.IsCancellationRequested)
                return HealthCheckResult.Unhealthy(
                    $"The data volume is almost full: {freeBytes / 1048576} MB free (critical below {disk.CriticalBytes / 1048576} MB)",
                    data: data);
        }

        if (diskLevel is DiskLevel.Low or DiskLevel.Critical)
            degraded.Add("low disk space");

        // Clock jump (backward or large forward) observed by the heartbeat.
        if (heartbeat.Clock.Recent is { } jump)
        {
            data["clock_jump_seconds"] = Math.Round(jump.By.TotalSeconds);
            data["clock_jump_seen"]    = jump.SeenAtUtc.ToString("u");
            degraded.Add(ClockJumpDetector.Describe(jump));
        }

        // Downtime gap recorded by the heartbeat.
        if (heartbeat.DowntimeGap is { } gap)
        {
            data["downtime_from"] = gap.From.ToString("u");
            data["downtime_to"] = gap.To.ToString("u");
            data["downtime_gap"] = (gap.To - gap.From).ToString("g");
            degraded.Add("downtime gap recorded");
        }

        // The degraded reasons are joined with "; " in the order they were checked.
        return degraded.Count > 0
            ? HealthCheckResult.Degraded(string.Join("; ", degraded), data: data)
            : HealthCheckResult.Healthy(data: data);
    }
}
