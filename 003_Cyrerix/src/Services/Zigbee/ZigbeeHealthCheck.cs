/*
 * Reports Healthy only when every coordinator from the host is Running, else Degraded naming each
 * one that is not.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Cyrerix.Services.Zigbee;

public sealed class ZigbeeHealthCheck(ZigbeeCoordinatorHost host) : IHealthCheck
{
    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken ct = default)
    {
        var notRunning = host.All.Where(g => g.State != CoordinatorRunState.Running).ToList();
        // A host with no coordinators counts as Healthy ("0 ..."), and a null Error falls back to
        // the state name.
        return Task.FromResult(notRunning.Count == 0
            ? HealthCheckResult.Healthy($"{host.All.Count} Zigbee coordinator(s) running")
            : HealthCheckResult.Degraded("Zigbee coordinator(s) not running: " +
                string.Join(", ", notRunning.Select(g => $"{g.Name} ({g.Error ?? g.State.ToString()})"))));
    }
}
