using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Cyrerix.Edge;

/// Resolves ffmpeg for an edge process: it extracts the ffmpeg binary embedded for this platform
/// to a stable path under the app data directory and uses that, re-extracting only when the
/// embedded binary changes; if no binary is embedded it falls back to a plain <c>ffmpeg</c>
/// expected on <c>PATH</c>.
public static class FfmpegExtractor
{
    private static volatile string? _ffmpegPath;

    /// The resolved ffmpeg path. Only call after <see cref="EnsureExtractedAsync"/> has resolved it.
    public static string FfmpegPath => _ffmpegPath
        ?? throw new InvalidOperationException("FfmpegExtractor.EnsureExtractedAsync() has not been called.");

    // Serialises extraction: two relays starting at once must not both write (or have one move a
    // file the other is still copying).
    private static readonly SemaphoreSlim ExtractLock = new(1, 1);

    /// Determines the ffmpeg path, extracting the embedded binary first when present. Safe to call more
    /// than once and from several callers at once; subsequent calls return the cached path.
    public static async Task<string> EnsureExtractedAsync(ILogger? logger = null)
    {
        // Fast path without the lock; _ffmpegPath is volatile, so a path set by another caller is
        // seen here.
        if (_ffmpegPath is not null)
        {
            return _ffmpegPath;
        }

        await ExtractLock.WaitAsync().ConfigureAwait(false);

        try
        {
            // Checked again under the lock, so a caller that waited behind the first extraction
            // reuses its result.
            return _ffmpegPath ??= await ExtractAsync(logger).ConfigureAwait(false);
        }
        finally
        {
            ExtractLock.Release();
        }
    }

    private static async Task<string> ExtractAsync(ILogger? logger)
    {
        var resourceName = GetResourceName();
        var fileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ffmpeg.exe" : "ffmpeg";
        var destPath = Path.Combine(Services.DataPaths.DataDir, ".edge", fileName);

        var extracted = await EmbeddedAssetExtractor.ExtractIfChangedAsync(EmbeddedAssetExtractor.ResourcesOf(Assembly.GetExecutingAssembly()), resourceName, destPath, executable: true, logger: logger);
        if (extracted is null)
        {
            logger?.LogInformation("No embedded ffmpeg found ({Resource}); assuming system ffmpeg on PATH.", resourceName);
            // Cached too, so a missing embedded binary is looked up only once per process.
            return _ffmpegPath = "ffmpeg";
        }

        return _ffmpegPath = extracted;
    }

    private static string GetResourceName()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "ffmpeg-win-x64.exe";
        }

        // Every non-Windows, non-Arm64 process is treated as linux-x64.
        return RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "ffmpeg-linux-arm64"
            : "ffmpeg-linux-x64";
    }
}
