using Microsoft.Extensions.Options;

namespace Cyrerix.Services.Clips;

/// <summary>
/// Clips as files on this server's disk, under <see cref="ClipsOptions.Path"/> (relative to the
/// data directory). Captures in progress sit in a work folder beside them, on the same disk, so a
/// finished clip is moved rather than copied.
/// </summary>
public sealed class ClipFileStore(IOptions<ClipsOptions> options) : IClipFileStore
{
    private readonly string _root = DataPaths.Resolve(
        string.IsNullOrWhiteSpace(options.Value.Path) ? "clips" : options.Value.Path, DataPaths.DataDir);

    public string WorkDirectory => Path.Combine(_root, "work");

    public Task<long> PutAsync(string key, string localFile, CancellationToken ct = default)
    {
        var path = PathOf(key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Move(localFile, path, overwrite: true);
        return Task.FromResult(new FileInfo(path).Length);
    }

    /// <summary>The stored file of a key, or null when it is not there.</summary>
    public ClipFile? Open(string key)
    {
        var file = new FileInfo(PathOf(key));
        return file.Exists ? new ClipFile(file.FullName, file.Length) : null;
    }

    public Task DeleteAsync(string key, CancellationToken ct = default)
    {
        File.Delete(PathOf(key));
        return Task.CompletedTask;
    }

    public long? AvailableFreeBytes
    {
        get
        {
            try
            {
                Directory.CreateDirectory(_root);
                return new DriveInfo(_root).AvailableFreeSpace;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
        }
    }

    /// <summary>A key is a relative path made by <see cref="ClipStore.KeyFor"/>; one leading out of the root is refused.</summary>
    private string PathOf(string key)
    {
        var path = Path.GetFullPath(Path.Combine(_root, key));
        if (!path.StartsWith(Path.GetFullPath(_root) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new ArgumentException("The clip key leads out of the clip folder.", nameof(key));
        return path;
    }
}
