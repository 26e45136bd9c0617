using System.IO;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Cyrerix.Edge;

/// Resource-copy mechanics shared by edge services. A delegate is the resource store, so the
/// resources can come from any assembly.
public static class EmbeddedAssetExtractor
{
    /// The resource store of an assembly.
    public static Func<string, Stream?> ResourcesOf(System.Reflection.Assembly assembly) => assembly.GetManifestResourceStream;

    /// All of a resource's bytes, or null for an absent one.
    public static byte[]? ReadAll(Func<string, Stream?> resources, string resourceName)
    {
        using var raw = resources(resourceName);
        if (raw is null)
        {
            return null;
        }

        using var buffer = new MemoryStream();
        raw.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// Extracts an embedded resource to <paramref name="destPath"/> if it is missing or its recorded
    /// digest (a `.sha256` sidecar) does not match, writing to a temporary file and atomically moving it.
    /// Returns <c>null</c> when the resource is absent, so a caller can fall back to something else
    /// (a system binary) instead of treating missing assets as an error.
    public static async Task<string?> ExtractIfChangedAsync(Func<string, Stream?> resources, string resourceName, string destPath, bool executable = false, ILogger? logger = null, CancellationToken ct = default)
    {
        // The resource stream is read twice, once to hash and once to copy, so it must be
        // seekable.
        await using var source = resources(resourceName);
        if (source is null)
        {
            return null;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
        var hashFile = destPath + ".sha256";
        var digest = await SHA256.HashDataAsync(source, ct);
        var newHash = Convert.ToHexString(digest);
        // Rewound after hashing so the copy below starts from the first byte.
        source.Position = 0;

        // The binary is trusted as current when the sidecar matches; the destination file itself
        // is not re-hashed.
        if (File.Exists(destPath) && File.Exists(hashFile) && (await File.ReadAllTextAsync(hashFile, ct)).Trim() == newHash)
        {
            logger?.LogDebug("{Resource} already extracted and up to date at {Path}.", resourceName, destPath);
            return destPath;
        }

        logger?.LogInformation("Extracting {Resource} to {Path}...", resourceName, destPath);
        await WriteAtomicallyAsync(source, destPath, executable, ct);
        // The sidecar is written after the move, so an interrupted run leaves a missing or stale
        // hash and re-extracts next time.
        await File.WriteAllTextAsync(hashFile, newHash, ct);
        return destPath;
    }

    /// Extracts embedded <paramref name="resourceName"/> (if present) to the versioned, stable path
    /// <c>{baseName}-{version}{extension}</c> in <paramref name="directory"/> — written when missing or
    /// of another size, then reused — and deletes every file matching <paramref name="cleanupPattern"/>
    /// that is not this one, together with every <c>.extracting</c> piece in the directory.
    /// When <paramref name="expectedSha256"/> is given, a written copy with another digest is rejected.
    /// Returns the path, or <c>null</c> when the resource is not embedded.
    public static string? ExtractVersioned(Func<string, Stream?> resources, string resourceName, string directory, string baseName, string version, string extension, string cleanupPattern, string? expectedSha256 = null, ILogger? logger = null)
    {
        using var artifact = resources(resourceName);
        if (artifact is null)
        {
            return null;
        }

        Directory.CreateDirectory(directory);
        var destPath = Path.Combine(directory, VersionedFileName(baseName, version, extension));
        // Only the size is compared for reuse, and expectedSha256 is checked only on a fresh
        // write; a same-sized copy on disk is kept as it is.
        if (File.Exists(destPath) && new FileInfo(destPath).Length == artifact.Length)
        {
            logger?.LogDebug("{Resource} already extracted at {Path}.", resourceName, destPath);
        }
        else
        {
            logger?.LogInformation("Extracting {Resource} to {Path}...", resourceName, destPath);
            WriteAtomically(artifact, destPath, expectedSha256);
        }

        // Runs on both paths, so leftovers from earlier versions and interrupted writes are
        // cleared on each call.
        DeleteOtherVersions(directory, cleanupPattern, destPath, logger);
        return destPath;
    }

    /// The version is part of the file name, so a new build writes a new file instead of replacing
    /// one that may still be in use.
    public static string VersionedFileName(string baseName, string version, string extension) => $"{baseName}-{version}{extension}";

    /// Deletes every file matching <paramref name="pattern"/> and every `.extracting` piece, except
    /// <paramref name="keep"/>. Best-effort: a file something else still has open is simply left for
    /// the next start.
    public static void DeleteOtherVersions(string directory, string pattern, string keep, ILogger? logger = null)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        foreach (var stale in Directory.EnumerateFiles(directory, pattern).Concat(Directory.EnumerateFiles(directory, "*.extracting")))
        {
            // Paths are compared case-insensitively on every platform, so on a case-sensitive file
            // system a name differing only by case is also kept.
            if (string.Equals(Path.GetFullPath(stale), Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                File.Delete(stale);
                logger?.LogInformation("Deleted the older extracted file {Path}.", stale);
            }
            catch (IOException ex)
            {
                logger?.LogDebug(ex, "Could not delete {Path} yet; it is retried at the next start.", stale);
            }
            catch (UnauthorizedAccessException ex)
            {
                logger?.LogDebug(ex, "Could not delete {Path}.", stale);
            }
        }
    }

    private static async Task WriteAtomicallyAsync(Stream source, string destPath, bool executable, CancellationToken ct)
    {
        // A random suffix lets parallel writers avoid each other's temp files, and CreateNew
        // refuses to reuse one.
        var temp = destPath + "." + Guid.NewGuid().ToString("N")[..8] + ".extracting";
        try
        {
            await using (var dest = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            {
                await source.CopyToAsync(dest, ct);
            }

            if (executable)
            {
                // Set on the temp file before the move, so the final path never exists without
                // execute permission.
                MakeExecutable(temp);
            }

            // The rename replaces the destination in one step, so readers see the old file or the
            // new one, never a partial copy.
            File.Move(temp, destPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp name no longer exists; this cleanup acts only on
            // failure or cancellation.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// One synchronous write to <paramref name="destPath"/> via a temporary file; when a SHA-256 is
    /// expected, the written copy is hashed and never moved into place if it differs.
    private static void WriteAtomically(Stream source, string destPath, string? expectedSha256)
    {
        var temp = destPath + "." + Guid.NewGuid().ToString("N")[..8] + ".extracting";
        try
        {
            // ReadWrite, so the same handle can be re-read for hashing without reopening the file.
            using (var dest = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536))
            {
                source.CopyTo(dest);
                if (expectedSha256 is { Length: > 0 })
                {
                    dest.Position = 0;
                    var actual = Convert.ToHexString(SHA256.HashData(dest));
                    if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        // The throw skips the move; the finally deletes the temp file and the
                        // existing destination stays untouched.
                        throw new InvalidDataException($"{Path.GetFileName(destPath)} has SHA-256 {actual}, expected {expectedSha256}: the embedded copy is damaged.");
                    }
                }
            }

            File.Move(temp, destPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    private static void MakeExecutable(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        // Adds execute for user, group and others while keeping the existing read and write bits.
        File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }
}
