using Cyrerix.Models;

namespace Cyrerix.Services.Detection;

/// <summary>
/// Keeps stored detections beside the camera images, in the blob store's <c>image_detections</c>
/// collection (<see cref="CameraImageDetections"/>).
/// </summary>
public sealed class DetectionStore(BlobStorageService blobs) : IDetectionStore
{
    /// <summary>Replaces any earlier record of the image; a record for an image that is not stored is dropped.</summary>
    public void Add(StoredDetections detections) =>
        blobs.AddDetections(new CameraImageDetections
        {
            ImageId = detections.ImageId,
            SensorId = detections.SensorId,
            TenantId = detections.TenantId,
            Timestamp = detections.Timestamp,
            ModelId = detections.ModelId,
            Items = detections.Items.Select(d => new CameraImageDetection
            {
                ClassId = d.ClassId,
                Label = d.Label,
                Score = d.Score,
                X1 = d.X1,
                Y1 = d.Y1,
                X2 = d.X2,
                Y2 = d.Y2,
            }).ToList(),
        });

    public IReadOnlyDictionary<int, StoredDetections> Get(IReadOnlyCollection<int> imageIds, int tenantId) =>
        blobs.GetDetections(imageIds, tenantId).ToDictionary(
            found => found.Key,
            found => new StoredDetections(found.Value.ImageId, found.Value.SensorId, found.Value.TenantId,
                found.Value.Timestamp, found.Value.ModelId,
                found.Value.Items.Select(i => new Detection(i.Label, i.ClassId, i.Score, i.X1, i.Y1, i.X2, i.Y2)).ToList()));
}
