using LiteDB;
using Microsoft.Data.Sqlite;
using Cyrerix.Services.Backup;

namespace Cyrerix.Services;

/// <summary>
/// Consistent copies of the two databases while the server may be using them: SQLite through its
/// online backup, the LiteDB image store by folding its log into the file and copying that.
/// </summary>
public static class DatabaseBackup
{
    /// <summary>Copies <paramref name="source"/> into the new file <paramref name="destination"/> with SQLite's backup API.</summary>
    public static void BackupSqlite(string source, string destination)
    {
        using var from = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = source, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        using var to = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = destination, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString());
        from.Open();
        to.Open();
        from.BackupDatabase(to);
    }

    /// <summary>True when <c>PRAGMA integrity_check</c> of <paramref name="file"/> answers "ok".</summary>
    public static bool VerifySqlite(string file)
    {
        using var con = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check";
        return string.Equals(cmd.ExecuteScalar() as string, "ok", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies the image store into the new file <paramref name="destination"/>. The caller holds the
    /// store's <see cref="BlobFileGate"/> (or the data directory lock), so no writer is inside it.
    /// </summary>
    public static void BackupLiteDb(string source, string destination)
    {
        // The checkpoint moves the log's pages into the data file, so the one file is the whole store.
        using (var db = new LiteDatabase(new ConnectionString { Filename = source, Connection = ConnectionType.Direct }))
            db.Checkpoint();
        BackupSet.CopyShared(source, destination);
    }
}
