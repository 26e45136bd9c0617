/*
 * Hands each detection to EventIngestionService, resolved from a fresh scope per call because this
 * sink is itself a singleton.
 */
using Cyrerix.Models;

namespace Cyrerix.Services.Detection;

// Routes detections through the same ingestion pipeline as a camera-reported event.
public sealed class IngestionDetectionEventSink(IServiceScopeFactory scopes) : IDetectionEventSink
{
    public async Task RaiseAsync(
        SensorCache.Entry sensor,
        DetectionEventPayload payload,
        string remoteIp,
        CancellationToken ct = default)
    {
        // The scope is disposed when the method returns, after ingestion has completed.
        using var scope = scopes.CreateScope();
        var ingestion = scope.ServiceProvider.GetRequiredService<EventIngestionService>();
        await ingestion.IngestDetectionAsync(sensor, payload, IngestSource.ForDetection(payload, remoteIp));
    }
}
