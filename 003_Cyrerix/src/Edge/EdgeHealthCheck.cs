/*
 * Reports edge health: unhealthy once every registered camera has been disconnected from the
 * server for longer than Grace, healthy otherwise, with the app version and the connected and
 * total camera counts attached either way.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Cyrerix.Services;

namespace Cyrerix.Edge;

public sealed class EdgeHealthCheck(EdgeState state) : IHealthCheck
{
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(5);

    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken ct = default)
    {
        var data = new Dictionary<string, object>
        {
            ["version"] = AppInfo.Version,
            ["connected"] = state.Cameras.Count(c => c.Connected),
            ["cameras"] = state.Cameras.Count,
        };
        // With no cameras registered, EdgeState returns false here, so an edge with no cameras
        // stays healthy.
        return Task.FromResult(state.IsDisconnectedLongerThan(Grace)
            ? HealthCheckResult.Unhealthy($"No camera connected to the server for more than {Grace.TotalMinutes:0} minutes.", data: data)
            : HealthCheckResult.Healthy(data: data));
    }
}
