namespace Cyrerix.Services.Detection;

/// <summary>
/// Contract for handing frames to detection, with one Offer method per DetectionSource value. Every
/// method returns void, so callers cannot await the result.
/// </summary>
public interface IDetectionPipeline
{
    void OfferLive(SensorCache.Entry sensor, LatestSnapshotCache.Frame frame, string remoteIp);

    void OfferArchived(SensorCache.Entry sensor, LatestSnapshotCache.Frame frame, int imageId, string remoteIp);

    void OfferPushed(SensorCache.Entry sensor, byte[] jpeg, int width, int height, DateTime capturedUtc, int imageId, string remoteIp);

    /// <summary>
    /// Unlike OfferArchived, this takes a nullable image id and carries the edge's own result
    /// header.
    /// </summary>
    void OfferEdgeResult(SensorCache.Entry sensor, LatestSnapshotCache.Frame frame, EdgeDetectionHeader result, int? imageId, string remoteIp);
}
