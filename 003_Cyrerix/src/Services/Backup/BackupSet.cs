using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrerix.Data;

namespace Cyrerix.Services.Backup;

/// <summary>
/// Writes and prunes backup sets. This lives outside the background service so the command-line restore
/// path can ask the same code what and where the newest backups are – with no web host running.
/// </summary>
public static class BackupSet
{
    public const string Prefix = "backup-";
    public const string PartialSuffix = ".partial";
    public const string DatabaseName = "cyrerix.db";
    public const string BlobsName = "blobs.db";
    public const string KeysFolder = "keys";
    public const string ZigbeeFolder = "zigbee";
    public const string ConfigFolder = "config";

    /// <summary>
    /// Create one backup set under <paramref name="root"/> and return what it holds. The set is filled
    /// in a <c>.partial</c> folder that is renamed once everything, including the manifest, is written.
    /// </summary>
    public static BackupResult Create(BackupSources src, string root, bool includeBlobs, DateTime utcNow,
        string? liveCheck = null, ILogger? log = null)
    {
        var dbFile = src.SqliteFile ?? throw new InvalidOperationException("The database is not a file.");
        if (!File.Exists(dbFile))
            throw new FileNotFoundException($"The database {dbFile} does not exist.", dbFile);

        Directory.CreateDirectory(root);
        RemoveStalePartials(root, utcNow, log);

        // The invariant-culture yyyyMMdd-HHmmss name sorts ordinally in time order, which
        // ListComplete relies on for newest first.
        var name = Prefix + utcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var final = Path.Combine(root, name);
        // A name taken by a finished or partial folder gets -2, -3 and so on. These sort after the
        // plain name, so they list as newer.
        var n = 2;
        while (Directory.Exists(final) || Directory.Exists(final + PartialSuffix))
        {
            final = Path.Combine(root, $"{name}-{n}");
            n++;
        }
        var partial = final + PartialSuffix;
        // The folder is owner-only before any key or database file lands in it.
        CreateOwnerOnly(partial);

        try
        {
            // The database first: it is the part that has to be right. Reading it back stamps the
            // schema level into the manifest and confirms that the copy is internally consistent.
            var dbCopy = Path.Combine(partial, DatabaseName);
            // The copy comes from DatabaseBackup.BackupSqlite rather than a file copy; a failed
            // verify aborts the whole set.
            DatabaseBackup.BackupSqlite(dbFile, dbCopy);
            if (!DatabaseBackup.VerifySqlite(dbCopy))
                throw new InvalidDataException("The database copy failed its integrity check.");
            var schema = ReadSchema(dbCopy);

            // Then the keys and the Zigbee data, before the optional copies.
            CopyDirectory(src.KeysDir, Path.Combine(partial, KeysFolder));
            CopyDirectory(src.ZigbeeDir, Path.Combine(partial, ZigbeeFolder));

            var config = src.ConfigFiles();
            if (config.Count > 0)
            {
                Directory.CreateDirectory(Path.Combine(partial, ConfigFolder));
                foreach (var file in config)
                    CopyShared(file, Path.Combine(partial, ConfigFolder, Path.GetFileName(file)));
            }

            // A missing image store is skipped without error. IncludesBlobs records whether it was
            // actually copied.
            var useBlobs = includeBlobs && File.Exists(src.BlobFile);
            if (useBlobs)
                CopyBlobs(src, Path.Combine(partial, BlobsName));

            // Ordinal order and forward slashes make the file list identical across platforms.
            // manifest.json is not written yet, so it never lists itself.
            var files = Directory.EnumerateFiles(partial, "*", SearchOption.AllDirectories)
                .Order(StringComparer.Ordinal)
                .Select(f => new BackupFileEntry(Path.GetRelativePath(partial, f).Replace('\\', '/'),
                                                 new FileInfo(f).Length, BackupManifest.HashFile(f)))
                .ToList();

            var manifest = new BackupManifest
            {
                Version = AppInfo.Version,
                SchemaLevel = schema?.Schema ?? 11,
                MinBinaryLevel = schema?.MinBinary ?? 1,
                CreatedUtc = DateTime.SpecifyKind(utcNow, DateTimeKind.Utc),
                IncludesBlobs = useBlobs,
                LiveCheck = liveCheck,
                Files = files,
            };
            File.WriteAllText(Path.Combine(partial, "manifest.json"), manifest.ToJson());

            // Rename last, so a listing of the root never shows a set that is still filling.
            Directory.Move(partial, final);
            return new BackupResult(final, files.Sum(f => f.Size), manifest);
        }
        catch
        {
            // Any failure removes the partial folder, so no half set remains. A failed delete is
            // only logged, and the original exception is rethrown.
            TryDelete(partial, log);
            throw;
        }
    }

    /// <summary>
    /// The complete backup sets under <paramref name="root"/>, newest first. A folder without a
    /// manifest is the remains of an interrupted run and is never offered as a restore source.
    /// </summary>
    public static List<string> ListComplete(string root)
    {
        if (!Directory.Exists(root))
            return [];
        // A descending name order is newest first because of the timestamp format.
        return Directory.EnumerateDirectories(root, Prefix + "*")
            .Where(d => !d.EndsWith(PartialSuffix, StringComparison.OrdinalIgnoreCase)
                     && File.Exists(Path.Combine(d, "manifest.json")))
            .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Delete the oldest complete sets so that at most <paramref name="keep"/> remain. Complete sets
    /// only: an unfinished folder is never counted and never deleted here.
    /// </summary>
    public static List<string> Prune(string root, int keep, ILogger? log = null)
    {
        var removed = new List<string>();
        // A keep below 1 counts as 1, so the newest set is never deleted. Example: keep 7 with 10
        // sets deletes the 3 oldest.
        foreach (var folder in ListComplete(root).Skip(Math.Max(1, keep)))
        {
            // A set that cannot be deleted stays and is tried again on the next prune.
            if (TryDelete(folder, log))
                removed.Add(folder);
        }
        return removed;
    }

    /// <summary>
    /// The space the next backup needs on the backup volume: the database and its write-ahead log, plus
    /// the image store when it is included.
    /// </summary>
    /// <param name="src">The data directories to estimate.</param>
    /// <param name="includeBlobs">Whether the run copies the image store.</param>
    /// <returns>The byte count of the files to copy.</returns>
    public static long RequiredBytes(BackupSources src, bool includeBlobs)
    {
        // A missing file counts as zero bytes.
        long Size(string? file) => file is not null && File.Exists(file) ? new FileInfo(file).Length : 0;
        var n = 0L;
        if (src.SqliteFile is { } db)
            // The server may be mid-transaction: budget for the write-ahead log too.
            n += Size(db) + Size(db + "-wal");
        if (includeBlobs)
            n += Size(src.BlobFile);
        return n;
    }

    /// <summary>
    /// Free bytes on the volume <paramref name="root"/> would live on, or null when the platform cannot
    /// say. Outside Windows a nonexistent root is measured at its nearest existing ancestor, so the check
    /// before the first backup reports the real volume.
    /// </summary>
    public static long? FreeBytes(string root)
    {
        try
        {
            var full = Path.GetFullPath(root);
            // On Windows the drive root is measured. Elsewhere the nearest existing ancestor is,
            // because DriveInfo needs an existing path.
            var drive = OperatingSystem.IsWindows()
                ? Path.GetPathRoot(full)
                : NearestExisting(full);
            return string.IsNullOrEmpty(drive) ? null : new DriveInfo(drive).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string NearestExisting(string dir)
    {
        while (!Directory.Exists(dir))
        {
            var parent = Path.GetDirectoryName(dir);
            // The loop stops at the filesystem root, where there is no shorter parent.
            if (string.IsNullOrEmpty(parent) || parent.Length >= dir.Length)
                break;
            dir = parent;
        }
        return dir;
    }

    /// <summary>
    /// Read the schema and library-minimum levels from a database file, opened read-only. Null when
    /// the level cannot be read; the manifest then records schema level 11 and library minimum 1.
    /// </summary>
    internal static (int Schema, int MinBinary)? ReadSchema(string dbFile)
    {
        // The connection is read-only so the copy is never modified, and without pooling so the
        // file handle closes on dispose.
        var csb = new SqliteConnectionStringBuilder { DataSource = dbFile, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var con = new SqliteConnection(csb.ToString());
        con.Open();
        return SchemaMigrator.ReadSchemaInfo(con);
    }

    /// <summary>
    /// Copy the image store while holding its <see cref="BlobFileGate"/>. When that mutex cannot be
    /// opened from this account, the copy runs under <see cref="DataDirectoryLock"/> instead.
    /// </summary>
    /// <exception cref="InvalidOperationException">The gate cannot be opened and a running server holds
    /// the data directory lock.</exception>
    private static void CopyBlobs(BackupSources src, string dest)
    {
        // A busy gate throws TimeoutException after BlobGateTimeout, which fails this run.
        using var gate = BlobFileGate.Acquire(src.BlobFile, BlobGateTimeout);
        if (gate is not null)
        {
            DatabaseBackup.BackupLiteDb(src.BlobFile, dest);
            return;
        }
        // The fallback copies only when no server holds the data directory, and holds that lock
        // until the copy ends.
        using var heldByServer = DataDirectoryLock.TryAcquire(src.DataDir)
            ?? throw new InvalidOperationException(
                "The image store of the running server cannot be paused from this account. " +
                "Run the backup as the service's user, or stop the server first.");
        DatabaseBackup.BackupLiteDb(src.BlobFile, dest);
    }

    /// <summary>Create <paramref name="dir"/> holding nothing that another user can read.</summary>
    /// <param name="dir">The directory to create with 0700 permissions on Unix.</param>
    internal static void CreateOwnerOnly(string dir)
    {
        if (OperatingSystem.IsWindows())
        {
            // There is no Unix mode to set; the folder takes the permissions of its parent.
            Directory.CreateDirectory(dir);
            return;
        }
        // Mode 0700 means only the owner can list or enter the folder.
        Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// Copy every file under <paramref name="from"/> into <paramref name="to"/>, mirroring the tree. A
    /// missing source is not an error: then there is nothing to copy.
    /// </summary>
    /// <param name="from">The source directory.</param>
    /// <param name="to">The destination directory, created as needed.</param>
    internal static void CopyDirectory(string from, string to)
    {
        if (!Directory.Exists(from))
            return;
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(from, file);
            var target = Path.Combine(to, relative);
            // Subfolders are created on demand, so an empty source directory produces no
            // destination folder.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            CopyShared(file, target);
        }
    }

    /// <summary>
    /// Copy one file that the server may have open, sharing it for reading, writing and deleting while
    /// the copy runs. The destination must not exist yet.
    /// </summary>
    /// <param name="from">The source file.</param>
    /// <param name="to">The destination file.</param>
    /// <exception cref="IOException">The file does not exist; the caller lists only existing files.</exception>
    internal static void CopyShared(string from, string to)
    {
        using var src = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // CreateNew throws if the destination exists, so nothing is silently overwritten.
        using var dest = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        src.CopyTo(dest);
    }

    private static void RemoveStalePartials(string root, DateTime utcNow, ILogger? log)
    {
        foreach (var dir in Directory.EnumerateDirectories(root, Prefix + "*" + PartialSuffix))
        {
            // Only a partial folder older than a day is removed, so a run still in progress is left alone.
            if (Directory.GetLastWriteTimeUtc(dir) < utcNow.AddDays(-1) && Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddDays(-1))
                TryDelete(dir, log);
        }
    }

    private static bool TryDelete(string dir, ILogger? log)
    {
        try
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
            // A folder that is already gone counts as deleted.
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A leftover folder is a little disk, not a failure.
            log?.LogWarning(ex, "Could not delete the backup folder {Dir}", dir);
            return false;
        }
    }

    /// <summary>How long a backup waits for the image store before giving up on that run.</summary>
    internal static TimeSpan BlobGateTimeout { get; set; } = TimeSpan.FromMinutes(2);
}
