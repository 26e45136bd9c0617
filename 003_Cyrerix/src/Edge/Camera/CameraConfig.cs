namespace Cyrerix.Edge.Camera;

/// <summary>
///     One camera to capture: the token it answers to, where its stream is, and how often
///     a snapshot is taken. On an edge it is one entry of <c>CyrerixEdge:Cameras[]</c>.
/// </summary>
public sealed class CameraConfig
{
    public Guid Token { get; set; }

    /// <summary>The camera's RTSP URL; empty until the server has sent one.</summary>
    public string RtspUrl { get; set; } = "";

    /// <summary>Seconds between snapshots; none are taken when unset.</summary>
    public int? SnapshotIntervalSeconds { get; set; }

    /// <summary>The camera's edge secret, sent as <c>X-Edge-Secret</c> when an edge connects it.</summary>
    public string Secret { get; set; } = "";
}
