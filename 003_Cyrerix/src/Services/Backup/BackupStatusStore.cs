using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Cyrerix.Services.Backup;

/// <summary>
/// The backup status, kept in <c>backup-status.json</c> in the data directory so the last attempt
/// survives a restart: otherwise every start would count the day's slot as not yet tried.
/// </summary>
public sealed class BackupStatusStore
{
    public const string FileName = "backup-status.json";

    private readonly string _file;
    private readonly ILogger<BackupStatusStore> _log;
    private readonly object _lock = new();
    private BackupStatus _current;

    public BackupStatusStore(IConfiguration config, IHostEnvironment env, ILogger<BackupStatusStore> log)
    {
        _file = Path.Combine(DataPaths.DataDirFrom(config, env.ContentRootPath), FileName);
        _log = log;
        _current = Load();
    }

    public BackupStatus Current
    {
        get { lock (_lock) return _current; }
    }

    /// <summary>Applies <paramref name="change"/> and writes the result.</summary>
    public void Update(Func<BackupStatus, BackupStatus> change)
    {
        lock (_lock)
        {
            _current = change(_current);
            try
            {
                File.WriteAllText(_file, JsonSerializer.Serialize(_current));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The status in memory still holds; only a restart forgets it.
                _log.LogWarning(ex, "Could not write {File}", _file);
            }
        }
    }

    private BackupStatus Load()
    {
        try
        {
            return File.Exists(_file)
                ? JsonSerializer.Deserialize<BackupStatus>(File.ReadAllText(_file)) ?? new BackupStatus()
                : new BackupStatus();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "Could not read {File}; starting with an empty backup status", _file);
            return new BackupStatus();
        }
    }
}
