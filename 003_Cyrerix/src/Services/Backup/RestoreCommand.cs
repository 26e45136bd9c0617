using System.Diagnostics;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Cyrerix.Data;

namespace Cyrerix.Services.Backup;

/// <summary>What the command was asked.</summary>
public sealed record RestoreRequest(
    string BackupFolder,
    BackupSources Target,
    bool IncludeBlobs,
    bool Yes,
    bool SkipConfig);

/// <summary>
/// <c>Cyrerix --restore &lt;backup folder&gt; [--include-blobs] [--skip-config] [--yes]</c> puts a backup
/// back. Without <c>--yes</c> it only shows what it would do (exit 2). The server must be stopped; the
/// command takes the data directory's lock and refuses (exit 5) when a server holds it. The files that
/// are in the way at that moment are moved to <c>pre-restore-&lt;timestamp&gt;</c> in the data directory,
/// never deleted.
///
/// <b>Video clips are not part of a backup and are not part of a restore: clips live apart from the data
/// directory and restoring .db files must not touch them</b>
/// </summary>
public static class RestoreCommand
{
    /// <summary>Restored.</summary>
    public const int ExitRestored = 0;
    /// <summary>Nothing came right, or restoring itself failed.</summary>
    public const int ExitFailed = 1;
    /// <summary>Stopped before anything.</summary>
    public const int ExitNeedsYes = 2;
    /// <summary>The backup's database needs a newer Cyrerix.</summary>
    public const int ExitSchemaTooNew = 3;
    /// <summary>The backup is damaged or incomplete.</summary>
    public const int ExitBadBackup = 4;
    /// <summary>A server is running on this data directory.</summary>
    public const int ExitServerRunning = 5;

    /// <summary>Printed for <c>--restore --help</c> and alongside every refusal.</summary>
    public const string Usage = "Usage: Cyrerix --restore <backup folder> [--include-blobs] [--skip-config] [--yes]\r\n"
        + "\r\n"
        + "  <backup folder>   a folder written by the nightly backup or by Cyrerix --backup (it holds manifest.json)\r\n"
        + "  --include-blobs   also restore blobs.db (camera images) when the backup has it\r\n"
        + "  --skip-config     leave the site settings (config directory) as they are\r\n"
        + "  --yes             do it; without this the plan is printed and nothing changes\r\n"
        + "\r\n"
        + "Stop the server first. The current files are moved to <data directory>/pre-restore-<time>, never deleted.\r\n"
        + "Video clips are not part of a backup and are left as they are.\r\n"
        + "\r\n"
        + "Exit codes:\r\n"
        + "  0  restored\r\n"
        + "  1  failed (wrong arguments, or an error while restoring: the message says what was moved where)\r\n"
        + "  2  nothing done: --yes is required\r\n"
        + "  3  the backup's database needs a newer version of Cyrerix than this one\r\n"
        + "  4  the backup is damaged or incomplete (manifest, hashes or the database's integrity check)\r\n"
        + "  5  a server is running on this data directory";

    private sealed record Unit(string Label, string Live, string AsideName, bool IsFolder,
        List<BackupFileEntry> Files, string[] Companions);

    private const string Staging = ".restoring";

    /// <summary>Console wiring; a console process's exit code is the answer.</summary>
    public static int Run(string[] args)
    {
        var index = Array.IndexOf(args, "--restore");
        // The folder must follow --restore directly; a next argument starting with "--" is taken
        // as an option, not a folder.
        var folder = index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[index + 1] : null;
        if (folder is null || args.Contains("--help"))
        {
            Console.WriteLine(Usage);
            // --help alone counts as success; a missing backup folder is a usage error.
            return args.Contains("--help") ? ExitRestored : ExitFailed;
        }

        var contentRoot = HostConfig.ContentRoot();
        var request = new RestoreRequest(
            Path.GetFullPath(folder),
            BackupSources.From(HostConfig.Build(contentRoot, args), DataPaths.DataDir, contentRoot),
            args.Contains("--include-blobs"), args.Contains("--yes"), args.Contains("--skip-config"));
        return Run(request, Console.Out, Console.Error, DateTime.UtcNow);
    }

    /// <summary>The command itself; tests call this with a writer and a clock.</summary>
    public static int Run(RestoreRequest request, TextWriter output, TextWriter error, DateTime utcNow)
    {
        var folder = request.BackupFolder;
        var target = request.Target;

        BackupManifest manifest;
        try
        {
            if (!Directory.Exists(folder))
                throw new InvalidDataException($"{folder} does not exist.");
            // A folder still named .partial was never finished by the backup, so it is refused
            // even if its manifest happens to verify.
            if (folder.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{folder} is an unfinished backup.");
            manifest = BackupManifest.Read(folder);
            var mismatches = manifest.Verify(folder);
            if (mismatches.Count > 0)
                throw new InvalidDataException("the backup does not match its manifest: "
                    + string.Join(" ", mismatches));
            if (manifest.Files.All(f => f.Path != "cyrerix.db"))
                throw new InvalidDataException("the backup holds no cyrerix.db.");
            // the files match their hashes; the database itself is checked here, before any live file is touched
            if (!DatabaseBackup.VerifySqlite(Path.Combine(folder, "cyrerix.db")))
                throw new InvalidDataException("the database in the backup fails its integrity check.");
            if (request.IncludeBlobs && manifest.Files.All(f => f.Path != "blobs.db"))
                throw new InvalidDataException("--include-blobs was given, but the backup was made without the image store.");
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or SqliteException)
        {
            error.WriteLine("Restore refused: " + ex.Message);
            return ExitBadBackup;
        }

        var schema = BackupSet.ReadSchema(Path.Combine(folder, "cyrerix.db"));
        // Level 11 is the highest schema level this version understands; the check runs before the
        // lock and before anything is moved.
        if (schema is { } found && found.MinBinary > 11)
        {
            // a schema this version does not understand must not reach the live folder
            error.WriteLine("Restore refused: " + new SchemaTooNewException(found.Schema, found.MinBinary, 11).Message);
            error.WriteLine("The backup was made by Cyrerix " + manifest.Version
                + ". Install that version (or a newer one) and restore with it.");
            return ExitSchemaTooNew;
        }

        var liveDb = target.SqliteFile;
        if (liveDb is null)
        {
            error.WriteLine("Restore failed: the configured database is not a file.");
            return ExitFailed;
        }

        // The lock is held until the method returns, so a server cannot start on this data
        // directory while files are swapped.
        using var instanceLock = DataDirectoryLock.TryAcquire(target.DataDir);
        if (instanceLock is null)
        {
            error.WriteLine($"Restore refused: a server is running on {target.DataDir} (it holds {"cyrerix.lock"}).");
            error.WriteLine("Stop it first: " + ServiceCommand("stop"));
            return ExitServerRunning;
        }

        var units = Plan(manifest, target, liveDb, request);
        var setAside = Path.Combine(target.DataDir, "pre-restore-"
            + utcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        // A second restore within the same second would reuse the name; the counter makes it
        // pre-restore-<time>-2, -3 and so on, so an earlier set-aside folder is never overwritten.
        for (var attempt = 2; Directory.Exists(setAside); attempt++)
            setAside = Path.Combine(target.DataDir, "pre-restore-"
                + $"{utcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}-{attempt}");

        output.WriteLine("Backup:   " + folder);
        output.WriteLine($"          Cyrerix {manifest.Version}, schema level {manifest.SchemaLevel}, made {manifest.CreatedUtc:yyyy-MM-dd HH:mm} UTC");
        // A schema level above 11 with a binary minimum of 11 or lower still opens, so this is only a notice in the plan,
        // not a refusal.
        if (schema is { } opens && opens.Schema > 11)
            output.WriteLine($"          Its schema (level {opens.Schema}) is newer than this version's ({11}); this version can still run on it.");
        output.WriteLine("Restores: (current files go to " + setAside + ")");
        foreach (var unit in units)
            output.WriteLine($"  {unit.Label,-22} -> {unit.Live}{(unit.IsFolder ? $"  ({unit.Files.Count} files)" : "")}");
        if (!request.IncludeBlobs)
            output.WriteLine(manifest.IncludesBlobs
                ? "  The image store in the backup is NOT restored (add --include-blobs)."
                : "  The backup has no image store; blobs.db stays as it is.");
        if (request.SkipConfig)
            output.WriteLine("  The site settings stay as they are (--skip-config).");
        output.WriteLine("  Video clips and logs are not part of a backup and stay as they are.");

        // The plan, the lock check and the schema check all run before this point, so a run
        // without --yes reports every refusal the real run would.
        if (!request.Yes)
        {
            error.WriteLine("Nothing was changed. Run the same command with --yes to restore.");
            return ExitNeedsYes;
        }

        // stage first: if a file in the backup is wrong, nothing has been touched yet
        var replaced = false;
        try
        {
            foreach (var unit in units)
                Stage(folder, unit, error);

            // the old files move aside BEFORE the backup's go in: a database restored without its old
            // -wal would replay the old log over the new file; and what is in the way is kept, not lost
            BackupSet.CreateOwnerOnly(setAside);
            replaced = true;
            foreach (var unit in units)
            {
                var aside = Path.Combine(setAside, unit.AsideName);
                Directory.CreateDirectory(Path.GetDirectoryName(aside)!);
                if (unit.IsFolder)
                {
                    // The live folder may be on another volume than the data directory, so the
                    // move falls back to copying file by file.
                    if (Directory.Exists(unit.Live)) MoveDirectory(unit.Live, aside);
                    // The staged folder was copied next to the live one, so this plain move stays
                    // on one volume and needs no fallback.
                    Directory.Move(unit.Live + Staging, unit.Live);
                }
                else
                {
                    // The -wal and -shm (or the blob store's -log) belong to the old file and go
                    // aside with it; left in place they would be applied to the restored file when
                    // it is next opened.
                    if (File.Exists(unit.Live)) File.Move(unit.Live, aside);
                    foreach (var companion in unit.Companions.Where(File.Exists))
                        File.Move(companion, Path.Combine(setAside, Path.GetFileName(companion)));
                    // The staged copy sits next to the live path, so this move stays on one volume
                    // and the restored file appears under its live name in one step.
                    File.Move(unit.Live + Staging, unit.Live);
                }
                MatchOwner(unit.Live, output);
            }

            // Only matters when running as root: files created by the restore would otherwise
            // belong to root and the service's user could not open them.
            MatchOwner(setAside, output);
            // The lock file is taken by this process, so it too is given the data directory's
            // owner.
            MatchOwner(Path.Combine(target.DataDir, "cyrerix.lock"), output);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            error.WriteLine("Restore failed: " + ex.Message);
            error.WriteLine(replaced
                ? "Some files were already replaced. The files that were in place before are in " + setAside + "; nothing was deleted."
                : "Nothing was replaced.");
            // Staged copies are removed whether or not the swap began; set-aside files are left
            // where they are.
            foreach (var unit in units)
                RemoveStaging(unit, error);
            return ExitFailed;
        }

        output.WriteLine();
        output.WriteLine("Restored. The previous files are in " + setAside + "; delete that folder when you no longer need them.");
        output.WriteLine("Start the server again: " + ServiceCommand("start"));
        return ExitRestored;
    }

    private static List<Unit> Plan(BackupManifest manifest, BackupSources target, string liveDb,
        RestoreRequest request)
    {
        var units = new List<Unit>
        {
            new("Database", liveDb, "cyrerix.db", false,
                [manifest.Files.First(f => f.Path == "cyrerix.db")],
                [liveDb + "-wal", liveDb + "-shm"])
        };

        void Folder(string label, string name, string live)
        {
            var files = manifest.Files.Where(f => f.Path.StartsWith(name + "/", StringComparison.Ordinal)).ToList();
            // A folder with no files in the backup becomes no unit, so its live folder is left as
            // it is.
            if (files.Count > 0) units.Add(new Unit(label, live, name, true, files, []));
        }
        Folder("Data-protection keys", "keys", target.KeysDir);
        Folder("Zigbee state", "zigbee", target.ZigbeeDir);

        if (!request.SkipConfig)
            foreach (var file in manifest.Files.Where(f => f.Path.StartsWith("config/", StringComparison.Ordinal)))
                units.Add(new Unit("Settings", Path.Combine(target.ConfigDir, Path.GetFileName(file.Path)),
                    file.Path, false, [file], []));

        if (request.IncludeBlobs)
        {
            // The image store's companion is named with "-log" before the extension, e.g. blobs.db
            // gives blobs-log.db in the same folder.
            var blobLog = Path.Combine(Path.GetDirectoryName(target.BlobFile)!,
                Path.GetFileNameWithoutExtension(target.BlobFile) + "-log" + Path.GetExtension(target.BlobFile));
            units.Add(new Unit("Image store", target.BlobFile, "blobs.db", false,
                [manifest.Files.First(f => f.Path == "blobs.db")], [blobLog]));
        }
        return units;
    }

    /// <summary>
    /// Copies the backup's files next to the live ones under a ".restoring" name and checks their hashes;
    /// the live files are not yet touched.
    /// </summary>
    private static void Stage(string folder, Unit unit, TextWriter error)
    {
        // A .restoring left behind by an earlier failed run would make File.Copy fail, so it is
        // removed first.
        RemoveStaging(unit, error);
        var staging = unit.Live + Staging;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(unit.Live))!);
        foreach (var file in unit.Files)
        {
            var source = Path.Combine(folder, file.Path.Replace('/', Path.DirectorySeparatorChar));
            var destination = unit.IsFolder
                ? Path.Combine(staging, file.Path[(unit.AsideName.Length + 1)..].Replace('/', Path.DirectorySeparatorChar))
                : staging;
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination);
            // The copy is hashed again because the manifest check covered the backup folder, not
            // what reached the destination.
            if (!string.Equals(BackupManifest.HashFile(destination), file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"The copy of {file.Path} at {destination} does not match the backup.");
        }
    }

    private static void RemoveStaging(Unit unit, TextWriter error)
    {
        var staging = unit.Live + Staging;
        try
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            else if (File.Exists(staging)) File.Delete(staging);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error.WriteLine("Could not remove " + staging + ": " + ex.Message);
        }
    }

    /// <summary><see cref="Directory.Move(string,string)"/> cannot cross a volume boundary.</summary>
    private static void MoveDirectory(string from, string to)
    {
        try
        {
            Directory.Move(from, to);
        }
        catch (IOException)
        {
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                var destination = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Move(file, destination);
            }
            Directory.Delete(from, recursive: true);
        }
    }

    /// <summary>When running as root on POSIX, gives a restored path the owner of its parent folder.</summary>
    private static void MatchOwner(string path, TextWriter output)
    {
        // On Windows or as an ordinary user, new files already belong to the user who runs the
        // service or the restore.
        if (OperatingSystem.IsWindows() || !Environment.IsPrivilegedProcess) return;
        var parent = Path.GetDirectoryName(Path.GetFullPath(path))!;
        try
        {
            using var chown = Process.Start(new ProcessStartInfo("chown", ["-R", "--reference", parent, path])
            {
                UseShellExecute = false,
            });
            // Waits for chown so its exit code can be read; a null process gives no message.
            chown?.WaitForExit();
            if (chown is not null && chown.ExitCode != 0)
                output.WriteLine("  Could not set the owner of " + path + ": make it readable and writable for the service's user.");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            output.WriteLine("  chown is not available: make " + path + " readable and writable for the service's user.");
        }
    }

    private static string ServiceCommand(string verb) =>
        OperatingSystem.IsWindows() ? (verb == "start" ? "Start" : "Stop") + "-Service Cyrerix" : $"sudo systemctl {verb} cyrerix";
}
