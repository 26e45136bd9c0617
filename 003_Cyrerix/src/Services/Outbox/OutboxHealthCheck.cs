/*
 * Reports how the outbound notification queue is doing by reading its counts from OutboxStore,
 * turning the oldest pending row's creation time into an age with TimeProvider, and checking that
 * age and the hour's given-up count against OutboxOptions. A failed read yields Degraded with the
 * exception.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Cyrerix.Services.Outbox;

/// <summary>
/// A dead receiver or a full disk would otherwise go unnoticed - the health
/// check makes a stuck or failing notification queue visible.
/// </summary>
public sealed class OutboxHealthCheck(OutboxStore store, OutboxOptions options, TimeProvider time)
    : IHealthCheck
{
    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        OutboxStats stats;
        try
        {
            stats = await store.StatsAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is System.Data.Common.DbException or InvalidOperationException)
        {
            return HealthCheckResult.Degraded("the outbox could not be read", ex);
        }

        // No pending row gives an age of zero; a row created at 12:00 and checked at 12:15 is 15
        // minutes old, past the default 10.
        var oldest = stats.OldestPendingCreatedAt is { } at
            ? time.GetUtcNow().UtcDateTime - at
            : TimeSpan.Zero;

        var data = new Dictionary<string, object>
        {
            ["outbox_sending"] = options.Enabled,
            ["outbox_pending"] = stats.Pending,
            ["outbox_oldest_pending_seconds"] = (long)Math.Max(0, oldest.TotalSeconds),
            ["outbox_failed_last_hour"] = stats.FailedLastHour,
            ["outbox_sent_last_hour"] = stats.SentLastHour,
        };

        var problems = new List<string>();
        if (stats.Pending > 0 && oldest > options.HealthPendingAge)
            problems.Add($"{stats.Pending} notification(s) waiting, the oldest for {oldest.TotalMinutes:0} min");
        if (stats.FailedLastHour > 0)
            problems.Add($"{stats.FailedLastHour} notification(s) given up in the last hour");

        // Any problem makes the result Degraded, with all problems joined by "; ".
        return problems.Count == 0
            ? HealthCheckResult.Healthy("notifications are going out", data)
            : HealthCheckResult.Degraded(string.Join("; ", problems), data: data);
    }
}
