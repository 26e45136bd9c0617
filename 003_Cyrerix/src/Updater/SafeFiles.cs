namespace Cyrerix.Updater;

/// <summary>
/// File access for the update directory, which the service account can write and the updater, running
/// as root, reads and writes too: links are refused rather than followed, reads are size-capped, and
/// writes are atomic, so a planted link or a huge file cannot turn the updater against files elsewhere.
/// </summary>
public static class SafeFiles
{
    /// <summary>True when <paramref name="path"/> itself is a symbolic link or junction, dangling or not.</summary>
    public static bool IsLink(string path)
    {
        // LinkTarget reads the link without following it, so a link to a missing target still
        // counts; a missing path is no link.
        try { return new FileInfo(path).LinkTarget is not null; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Throws <see cref="UnsafePathException"/> when <paramref name="path"/> is a link.</summary>
    public static void RequireNotLink(string path)
    {
        if (IsLink(path))
            throw new UnsafePathException($"{path} is a link; the updater does not follow links.");
    }

    /// <summary>
    /// The file's bytes, read through one handle; null when it is missing, a link, or larger than
    /// <paramref name="maxBytes"/>.
    /// </summary>
    public static byte[]? ReadSmall(string file, int maxBytes)
    {
        if (IsLink(file)) return null;
        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // One byte more than allowed is read, so a file that grows past the cap after the
            // open is still refused.
            var buffer = new byte[maxBytes + 1];
            var total = 0;
            int read;
            while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
                total += read;
            return total > maxBytes ? null : buffer[..total];
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// Creates <paramref name="dir"/> and the folders between it and <paramref name="root"/>, refusing
    /// any link on the way and any place outside <paramref name="root"/>. A folder made here gets the
    /// owner of the folder it is made in, so the service can still write where the updater created.
    /// </summary>
    public static void EnsureDirectory(string root, string dir)
    {
        var current = Path.GetFullPath(root);
        var relative = Path.GetRelativePath(current, Path.GetFullPath(dir));
        if (relative == ".") return;
        if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new UnsafePathException($"{dir} is not inside {root}.");
        foreach (var part in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            RequireNotLink(current);
            if (Directory.Exists(current)) continue;
            Directory.CreateDirectory(current);
            FileOwnership.MatchParent(current);
        }
    }

    /// <summary>
    /// Writes <paramref name="bytes"/> to a new side file and renames it over <paramref name="file"/>,
    /// so a reader sees the old content or the new, never a torn one. The rename replaces a link at
    /// <paramref name="file"/> instead of writing through it.
    /// </summary>
    public static void WriteAtomic(string file, byte[] bytes)
    {
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails on anything already at the side name, a link included.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, file, overwrite: true);
        }
        catch
        {
            try { File.Delete(temp); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
    }
}
