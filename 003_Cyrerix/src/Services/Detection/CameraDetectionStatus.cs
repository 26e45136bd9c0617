namespace Cyrerix.Services.Detection;

// Per-sensor outcome of server-side detection, as it applies to that camera: whether the server analyses it,
// and its most recent result.
public sealed record CameraDetectionStatus(
    string RunsOn,
    double EffectiveIntervalSeconds,
    DateTime? LastAnalysedUtc,
    int LastObjectCount,
    bool EdgeCapable,
    string Note);
