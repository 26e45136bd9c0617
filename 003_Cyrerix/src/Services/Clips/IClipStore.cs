using Cyrerix.Models;

namespace Cyrerix.Services.Clips;

/// <summary>
/// Contract for clip records and files. It creates clips, fetches them by tenant, sets status with
/// a note and commits an MP4 path. It can also delete clips by sensor or by age, trim them to a
/// total size, list interrupted clips and open a clip's file.
/// </summary>
public interface IClipStore
{
    Task<CameraClip> CreateAsync(CameraClip clip, CancellationToken ct = default);

    /// <summary>
    /// Takes both id and tenantId, so every fetch is tied to one tenant.
    /// </summary>
    Task<CameraClip> GetAsync(int id, int tenantId, CancellationToken ct = default);

    Task SetStatusAsync(int id, ClipStatus status, string note, CancellationToken ct = default);

    Task<CameraClip> CommitAsync(int id, string mp4Path, ClipCommit commit, CancellationToken ct = default);

    Task<int> DeleteForSensorAsync(int sensorId, CancellationToken ct = default);

    Task<int> DeleteOlderThanAsync(DateTime cutoffUtc, CancellationToken ct = default);

    Task<int> EnforceTotalSizeAsync(long maxBytes, CancellationToken ct = default);

    Task<IReadOnlyList<CameraClip>> GetInterruptedAsync(CancellationToken ct = default);

    ClipFile Open(CameraClip clip);
}
