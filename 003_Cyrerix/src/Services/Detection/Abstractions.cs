namespace Cyrerix.Services.Detection;

public interface IDetectionStatus
{
    DetectorStatus Detector { get; }

    /// <summary>
    /// Status is looked up per sensor id, separately from the shared detector status.
    /// </summary>
    CameraDetectionStatus ForSensor(int sensorId);
}

public interface IDetectionStore
{
    void Add(StoredDetections detections);

    /// <summary>
    /// Lookups are scoped by tenant, and the result is keyed by image id.
    /// </summary>
    IReadOnlyDictionary<int, StoredDetections> Get(IReadOnlyCollection<int> imageIds, int tenantId);
}
