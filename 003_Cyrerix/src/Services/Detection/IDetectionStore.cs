namespace Cyrerix.Services.Detection;

// Stored inference output, keyed by image ID.
public sealed record StoredDetections(
    int ImageId,
    int SensorId,
    int TenantId,
    DateTime Timestamp,
    string ModelId,
    IReadOnlyList<Detection> Items);

/// <summary>
/// Persists StoredDetections and fetches them per tenant.
/// </summary>
public interface IDetectionStore
{
    /// <summary>
    /// One record per image ID.
    /// </summary>
    void Add(StoredDetections detections);

    // Bulk fetch scoped to one tenant.
    IReadOnlyDictionary<int, StoredDetections> Get(IReadOnlyCollection<int> imageIds, int tenantId);
}

// No-op store: Add discards, Get returns an empty result.
public sealed class NullDetectionStore : IDetectionStore
{
    /// <summary>
    /// Discards the record, so later Get calls find nothing.
    /// </summary>
    public void Add(StoredDetections detections) { }
    /// <summary>
    /// A fresh empty dictionary each call, whatever IDs or tenant are asked for.
    /// </summary>
    public IReadOnlyDictionary<int, StoredDetections>
        Get(IReadOnlyCollection<int> imageIds, int tenantId)
        => new Dictionary<int, StoredDetections>();
}
