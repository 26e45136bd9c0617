/*
 * Contract for keyed clip file storage: put a local file under a key, open it and delete it, and
 * expose a work directory and optional free space.
 */
namespace Cyrerix.Services.Clips;

public interface IClipFileStore
{
    string WorkDirectory { get; }

    Task<long> PutAsync(string key, string localFile, CancellationToken ct = default);

    ClipFile Open(string key);

    Task DeleteAsync(string key, CancellationToken ct = default);

    long? AvailableFreeBytes { get; }
}
