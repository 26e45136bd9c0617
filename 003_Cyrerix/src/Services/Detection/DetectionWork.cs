namespace Cyrerix.Services.Detection;

// A frame handed from the ingest path to the analysis queue.
internal sealed record DetectionWork(
    SensorCache.Entry Sensor,
    LatestSnapshotCache.Frame Frame,
    DetectionSource Source,
    int? ImageId,
    string RemoteIp);
