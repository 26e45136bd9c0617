namespace Cyrerix.Services;

/// <summary>
/// The settings of a live camera stream.
/// </summary>
/// <param name="SnapshotIntervalSeconds">How often to take a snapshot; <c>null</c> when snapshots are
/// not enabled for the camera.</param>
/// <param name="SnapshotArchiveIntervalSeconds">How often a snapshot is archived; <c>null</c> when
/// archiving is not enabled for the camera.</param>
public record LiveCameraConfig(
    Guid Token,
    string? RtspUrl,
    int SensorId,
    int? SnapshotIntervalSeconds,
    int? SnapshotArchiveIntervalSeconds,
    bool HasEdgeSecret);
