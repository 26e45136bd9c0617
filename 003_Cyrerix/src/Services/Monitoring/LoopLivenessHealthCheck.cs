using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Cyrerix.Services.Monitoring;

/// <summary>
/// Reports a stalled background loop in the health output: Degraded for an optional loop,
/// Unhealthy for a required one.
/// </summary>
public sealed class LoopLivenessHealthCheck : IHealthCheck
{
    /// <summary>
    /// Give each loop a chance to complete its first pass after a deploy, even when its interval is longer than this.
    /// </summary>
    public static readonly TimeSpan StartupGrace = TimeSpan.FromMinutes(5);

    private readonly ServiceLiveness _liveness;

    public LoopLivenessHealthCheck(ServiceLiveness liveness)
    {
        _liveness = liveness;
    }

    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default) =>
        Task.FromResult(Evaluate(_liveness.Snapshot(), _liveness.Uptime));

    internal static HealthCheckResult Evaluate(IReadOnlyList<LoopState> loops, TimeSpan uptime)
    {
        var data = new Dictionary<string, object>();
        foreach (var loop in loops)
        {
            // Keys are built from the loop name, for example "loop_heartbeat-ping_age_seconds";
            // two loops with the same name overwrite each other.
            data["loop_" + loop.Name + "_age_seconds"] = Math.Round(loop.Age.TotalSeconds, 1);
            if (loop.ConsecutiveFailures > 0)
            {
                data["loop_" + loop.Name + "_failing_passes"] = loop.ConsecutiveFailures;
            }
        }

        // During the first five minutes after start every loop counts as healthy, but the data is
        // filled in anyway so ages stay visible.
        if (uptime < StartupGrace)
        {
            data["startup_grace"] = true;
            return HealthCheckResult.Healthy(data: data);
        }

        var stale = loops.Where(l => l.Stale).ToList();
        if (stale.Count == 0)
        {
            return HealthCheckResult.Healthy(data: data);
        }

        // Invariant culture keeps the minute count free of local formatting, for example
        // "heartbeat-ping for 12 min".
        var description = "No completed pass: " + string.Join(", ", stale.Select(l =>
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{l.Name} for {l.Age.TotalMinutes:0} min{(l.ConsecutiveFailures > 0 ? " (its passes fail, see the log)" : "")}")));

        // A stalled optional loop needs an operator to *do* something: Degraded.
        // A stalled required loop is Unhealthy.
        return stale.Any(l => l.Importance == LoopImportance.Required)
            ? HealthCheckResult.Unhealthy(description, data: data)
            : HealthCheckResult.Degraded(description, data: data);
    }
}
