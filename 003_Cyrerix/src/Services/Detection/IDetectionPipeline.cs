using Cyrerix.Services.Detection;

namespace Cyrerix.Services.Detection;

// Hands snapshot frames to a background detection worker. Callers expect these methods to return without blocking.
public interface IDetectionPipeline
{
    // Live snapshot path.
    void OfferLive(SensorCache.Entry sensor, LatestSnapshotCache.Frame frame, string remoteIp);

    // Archived snapshot path.
    void OfferArchived(
        SensorCache.Entry sensor,
        LatestSnapshotCache.Frame frame,
        int imageId,
        string remoteIp);

    // Raw pushed image; the caller supplies width, height and capture time.
    void OfferPushed(
        SensorCache.Entry sensor,
        byte[] jpeg,
        int width,
        int height,
        DateTime capturedUtc,
        int imageId,
        string remoteIp);

    // Edge detection result delivered alongside a pushed frame. ImageId may be null when the push was not persisted.
    void OfferEdgeResult(SensorCache.Entry sensor, LatestSnapshotCache.Frame frame,
                         EdgeDetectionHeader result, int? imageId, string remoteIp);
}

// Stub whose methods all return immediately without doing anything.
public sealed class NullDetectionPipeline : IDetectionPipeline
{
    /// <summary>
    /// Every method discards its input and returns at once, so live, archived, pushed and edge
    /// frames are accepted and dropped.
    /// </summary>
    public void OfferLive(SensorCache.Entry sensor, LatestSnapshotCache.Frame frame,
                          string remoteIp) { }

    /// <summary>
    /// The image ID is ignored, so archived frames get no stored detections through this stub.
    /// </summary>
    public void OfferArchived(SensorCache.Entry sensor, LatestSnapshotCache.Frame frame,
                              int imageId, string remoteIp) { }

    /// <summary>
    /// The JPEG buffer is never read or kept, so the caller keeps it.
    /// </summary>
    public void OfferPushed(SensorCache.Entry sensor, byte[] jpeg, int width, int height,
                            DateTime capturedUtc, int imageId, string remoteIp) { }

    /// <summary>
    /// Edge results are dropped whether or not imageId is null.
    /// </summary>
    public void OfferEdgeResult(SensorCache.Entry sensor, LatestSnapshotCache.Frame frame,
                                EdgeDetectionHeader result, int? imageId,
                                string remoteIp) { }
}
