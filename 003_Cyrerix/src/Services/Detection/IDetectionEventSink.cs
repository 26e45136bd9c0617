using Cyrerix.Models;

namespace Cyrerix.Services.Detection;

/// <summary>
/// Contract for raising a detection event for a cached sensor along with the remote IP.
/// </summary>
public interface IDetectionEventSink
{
    Task RaiseAsync(SensorCache.Entry sensor, DetectionEventPayload payload, string remoteIp, CancellationToken ct = default);
}
