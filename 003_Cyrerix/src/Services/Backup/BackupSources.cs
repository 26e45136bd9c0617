using Microsoft.Extensions.Configuration;

namespace Cyrerix.Services.Backup;

/// <summary>
/// Where the server keeps what a backup holds, resolved from the configuration the way the server
/// resolves it: the database, the image store, the data-protection keys, the Zigbee state and the
/// site settings (the config directory).
/// </summary>
public sealed record BackupSources(
    string DataDir,
    string? SqliteFile,
    string BlobFile,
    string KeysDir,
    string ZigbeeDir,
    string ConfigDir)
{
    public static BackupSources From(IConfiguration config, string dataDir, string contentRoot)
    {
        var connection = DataPaths.ResolveSqliteConnectionString(
            config.GetConnectionString("DefaultConnection") ?? "Data Source=cyrerix.db", dataDir);
        return new BackupSources(
            dataDir,
            DataPaths.SqliteFile(connection),
            DataPaths.Resolve(config["BlobStorage:Path"] ?? "blobs.db", dataDir),
            Path.Combine(dataDir, BackupSet.KeysFolder),
            Path.Combine(dataDir, BackupSet.ZigbeeFolder),
            Path.Combine(contentRoot, BackupSet.ConfigFolder));
    }

    /// <summary>The appsettings files of the config directory; none when it does not exist.</summary>
    public List<string> ConfigFiles() =>
        Directory.Exists(ConfigDir)
            ? Directory.EnumerateFiles(ConfigDir, "appsettings*.json").Order(StringComparer.Ordinal).ToList()
            : [];
}
