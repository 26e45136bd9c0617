using System.Formats.Tar;
using System.IO.Compression;

namespace Cyrerix.Updater;

/// <summary>
/// Where the installed versions live: a <c>releases</c> folder with one folder per version and a
/// <c>current</c> link pointing at the one that runs.
/// </summary>
public sealed class InstallLayout
{
    public InstallLayout(string root)
    {
        Root = Path.GetFullPath(root);
    }

    public string Root { get; }

    public string ReleasesDir => Path.Combine(Root, "releases");

    public string CurrentLink => Path.Combine(Root, "current");

    /// <summary>The binary's name, which differs only by the suffix Windows gives a program.</summary>
    public static string ExecutableName => OperatingSystem.IsWindows() ? "Cyrerix.exe" : "Cyrerix";

    public string ReleaseDir(string version) => Path.Combine(ReleasesDir, version);

    public string Executable(string version) => Path.Combine(ReleaseDir(version), ExecutableName);

    /// <summary>
    /// The layout this program runs under: its <c>releases\{version}</c> folder, or, for a
    /// process reached through the layout's own <c>current</c> link, the layout itself. Null for
    /// a checkout, where there is nowhere to stage a version beside.
    /// </summary>
    public static string? DetectRoot(string baseDirectory)
    {
        var directory = new DirectoryInfo(Path.TrimEndingDirectorySeparator(baseDirectory));
        // A binary in root/releases/1.2.0 gives root as the layout root.
        if (directory.Parent is { Name: "releases", Parent: { } layoutRoot }) return layoutRoot.FullName;
        if (directory.Name == "current")
        {
            var root = directory.Parent;
            if (root is not null && Directory.Exists(Path.Combine(root.FullName, "releases"))) return root.FullName;
        }
        return null;
    }

    /// <summary>The version the current link points at, or null when there is no link.</summary>
    public string? CurrentVersion()
    {
        var link = new DirectoryInfo(CurrentLink);
        if (!link.Exists) return null;
        // LinkTarget gives the immediate target; the resolved final target is only a fallback when
        // it is null.
        var target = link.LinkTarget ?? link.ResolveLinkTarget(returnFinalTarget: true)?.FullName;
        return target is null ? null : new DirectoryInfo(Path.TrimEndingDirectorySeparator(target)).Name;
    }

    /// <summary>
    /// Every version folder, newest first. A folder still being extracted, whose name carries the
    /// staging suffix, does not count.
    /// </summary>
    public IReadOnlyList<string> InstalledVersions()
    {
        if (!Directory.Exists(ReleasesDir)) return new List<string>();
        return Directory.GetDirectories(ReleasesDir)
            .Select(Path.GetFileName)
            .Where(name => name is not null && !name.EndsWith(".staging", StringComparison.Ordinal) && SemVersion.TryParse(name, out _))
            .Select(name => name!)
            .OrderByDescending(SemVersion.Parse)
            .ToList();
    }

    /// <summary>
    /// Unpack the archive file into its version folder; a <c>.zip</c> holds a Windows build, anything
    /// else a gzipped tarball.
    /// </summary>
    public string Stage(string archive, string version)
    {
        using var stream = File.OpenRead(archive);
        return Stage(stream, archive.EndsWith(".zip", StringComparison.OrdinalIgnoreCase), version);
    }

    /// <summary>
    /// Unpack the archive into its version folder, without touching whatever link points where.
    /// A zip holds a Windows build, a gzipped tarball one of the rest.
    /// </summary>
    public string Stage(Stream archive, bool zip, string version)
    {
        var target = ReleaseDir(version);
        // An existing executable marks a finished stage, so staging the same version twice is a
        // no-op; a half-written folder never has it because extraction goes to the staging folder
        // first.
        if (File.Exists(Path.Combine(target, ExecutableName))) return target;

        // Extracting beside the target and moving it in at the end means a crash mid-extraction
        // leaves only a ".staging" folder, which InstalledVersions ignores and the next stage
        // deletes.
        var staging = target + ".staging";
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        Directory.CreateDirectory(staging);
        if (zip)
        {
            using var zipArchive = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true);
            zipArchive.ExtractToDirectory(staging);
        }
        else
        {
            using var gzip = new GZipStream(archive, CompressionMode.Decompress, leaveOpen: true);
            TarFile.ExtractToDirectory(gzip, staging, overwriteFiles: false);
        }

        var executable = Path.Combine(staging, ExecutableName);
        if (!File.Exists(executable))
        {
            Directory.Delete(staging, recursive: true);
            throw new UpdateException($"The archive for {version} does not contain {ExecutableName}.", null);
        }

        // Archives may not carry the execute bit through extraction, so it is added for user,
        // group and other while keeping the existing mode bits.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(executable, File.GetUnixFileMode(executable) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);

        // A target folder without the executable is left over from an earlier failure and is
        // replaced rather than merged into.
        if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
        Directory.Move(staging, target);
        return target;
    }

    /// <summary>
    /// The atomic step. Windows has no symbolic linking without privileges, so a directory
    /// junction stands in for one there.
    /// </summary>
    public void SwitchTo(string version)
    {
        var target = ReleaseDir(version);
        if (!Directory.Exists(target)) throw new UpdateException($"Release folder {target} does not exist.", null);

        // The new link is built under a side name first, so "current" is only ever replaced, never
        // missing while the new link is made.
        var staging = CurrentLink + ".new";
        DeleteLink(staging);
        if (OperatingSystem.IsWindows())
        {
            Run("cmd.exe", "/c", "mklink", "/J", staging, target);
            // On Windows a junction cannot be renamed over an existing one, so the old link is
            // removed first and there is a brief moment with no "current".
            DeleteLink(CurrentLink);
            Directory.Move(staging, CurrentLink);
        }
        else
        {
            Directory.CreateSymbolicLink(staging, target);
            // "mv -T" renames the new link over the old one in a single rename, so a reader sees
            // either the old version or the new one.
            Run("mv", "-T", staging, CurrentLink);
        }
    }

    /// <summary>
    /// Remove the folders beyond the newest <paramref name="keep"/>, sparing whatever the caller
    /// is still in. What could not be removed is reported as not removed.
    /// </summary>
    public IReadOnlyList<string> Prune(int keep, params string[] protect)
    {
        var removed = new List<string>();
        // At least one version is always kept, even when keep is zero or negative, since the list
        // is newest first and the newest is skipped.
        foreach (var version in InstalledVersions().Skip(Math.Max(1, keep)))
        {
            // Versions named in protect are spared even when they fall beyond keep, and they do
            // not count toward it.
            if (protect.Contains(version, StringComparer.Ordinal)) continue;
            try
            {
                Directory.Delete(ReleaseDir(version), recursive: true);
                removed.Add(version);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    /// <summary>
    /// Remove a link without touching what it points at, and refuse to remove a real folder.
    /// </summary>
    private static void DeleteLink(string path)
    {
        var link = new DirectoryInfo(path);
        // A link is deleted non-recursively so the release folder it points at keeps its files.
        if (link.LinkTarget is not null)
        {
            link.Delete(recursive: false);
            return;
        }
        if (File.Exists(path)) File.Delete(path);
        else if (link.Exists) throw new UpdateException($"{path} is a real folder, not a link; refusing to replace it.", null);
    }

    private static void Run(string file, params string[] args)
    {
        var start = new System.Diagnostics.ProcessStartInfo(file)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        foreach (var argument in args) start.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(start) ?? throw new UpdateException($"Could not start {file}.", null);
        // Standard error is read to the end before waiting, and standard output is drained too, so
        // a full pipe cannot block the child before it exits.
        var error = process.StandardError.ReadToEnd();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new UpdateException($"{file} {string.Join(' ', args)} failed: {error.Trim()}", null);
    }
}
