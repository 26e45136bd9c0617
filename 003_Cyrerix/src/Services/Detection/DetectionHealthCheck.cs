using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Cyrerix.Services.Detection;

// Degraded, not unhealthy: a missing model or an overloaded analyser must not take the server out of rotation,
// because every other capability it provides still works.
public sealed class DetectionHealthCheck(DetectionService detection, SensorCache sensors) : IHealthCheck
{
    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken ct = default)
    {
        if (!detection.Enabled)
        {
            return Task.FromResult(HealthCheckResult.Healthy("Object detection is switched off (Detection:Enabled=false)"));
        }

        // Only cameras with detection switched on count; with none, the check reports healthy
        // without inspecting the detector.
        var enabled = sensors.All.Where(s => s.Detection is { Enabled: true }).ToList();
        if (enabled.Count == 0)
        {
            return Task.FromResult(HealthCheckResult.Healthy("No camera has object detection switched on"));
        }

        var detector = detection.Detector;
        var c = detection.Counters;
        var placed = enabled
            .Select(s => (Sensor: s, Placement: detection.PlacementOf(s.Id)))
            .ToList();
        // A camera whose placement is unknown (null) is treated as not running on the server.
        var server = placed.Where(p => p.Placement?.ServerRuns == true).Select(p => p.Sensor).ToList();

        var data = new Dictionary<string, object?>
        {
            ["cameras"] = enabled.Count,
            ["cameras_server"] = server.Count,
            ["model"] = detector.ModelId ?? "none",
            ["provider"] = detector.Provider ?? "none",
            ["average_ms"] = Math.Round(detector.AverageMs, 1),
            ["p95_ms"] = Math.Round(detector.P95Ms, 1),
            ["queue"] = c.Queued,
            ["analysed"] = c.Analysed,
            ["failed"] = c.Failed,
            ["dropped_stored"] = c.DroppedStored,
            ["dropped_results"] = c.DroppedResults,
        };

        var problems = new List<string>();

        // A camera placed on the server needs the model — but a camera that can run on the edge is served by
        // it regardless, so its health shows up in that camera's own telemetry rather than here.
        if (server.Count > 0 && !detector.Loaded)
        {
            // An unloaded model with no recorded error is not reported as a problem.
            if (!string.IsNullOrEmpty(detector.Error))
            {
                problems.Add($"the detection model is not loaded ({detector.Error})");
            }
        }

        // Reported even when no camera runs on the server, because the detector itself is on a
        // fallback provider.
        if (!string.IsNullOrEmpty(detector.FallbackReason))
        {
            problems.Add($"detection runs on {detector.Provider ?? "the CPU"} instead of the configured provider ({detector.FallbackReason})");
        }

        // Lag is a sign the CPU target is too low or too many cameras are enabled.
        var lagging = server
            .Where(c => detection.IsLagging(c.Id))
            .Select(c => c.Name)
            .ToList();
        // Lag is only reported while the model is loaded, so an unloaded model doesn't also show
        // up as every camera lagging.
        if (detector.Loaded && lagging.Count > 0)
        {
            problems.Add($"analysis lags behind the interval for {string.Join(", ", lagging)}");
        }

        // Problems only ever degrade the check; the same data dictionary is attached either way.
        return Task.FromResult(problems.Count == 0
            ? HealthCheckResult.Healthy($"Object detection on {enabled.Count} camera(s)", data)
            : HealthCheckResult.Degraded("Object detection: " + string.Join("; ", problems), data: data));
    }
}
