/*
 * Contract for requesting clips, claiming uploads by clip and sensor id, and reporting edge
 * failures.
 */
namespace Cyrerix.Services.Clips;

public interface IClipRecorder
{
    Task<int?> RequestAsync(ClipRequest request, CancellationToken ct = default);

    ClipUploadClaim ClaimUpload(int clipId, int sensorId);

    void EdgeFailed(int sensorId, int clipId, string reason);
}
