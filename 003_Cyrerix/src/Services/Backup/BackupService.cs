using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Cyrerix.Data;

namespace Cyrerix.Services.Backup;

/// <summary>
/// The scheduler. Writing and pruning the sets is left to <see cref="BackupSet"/>, so the same code runs
/// from the command line during a restore. This wakes up every 30 seconds, looks at the clock, and if a
/// backup is due it writes one and rotates the old ones.
/// </summary>
public sealed class BackupService : BackgroundService
{
    private readonly BackupOptions _options;
    private readonly BackupSources _sources;
    private readonly string _root;
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly BackupStatusStore _status;
    private readonly TimeProvider _time;
    private readonly ILogger<BackupService> _log;

    /// <summary>How long the service waits after start before the first check.</summary>
    internal static readonly TimeSpan StartDelay = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(30);

    /// <summary>Free space on the volume that holds the backups. Null means the platform cannot say.</summary>
    internal Func<string, long?> FreeBytes { get; set; } = BackupSet.FreeBytes;

    public BackupService(IConfiguration config, IHostEnvironment env,
        IDbContextFactory<ApplicationDbContext> dbFactory, BackupStatusStore status,
        TimeProvider time, ILogger<BackupService> log)
        : this(BackupOptions.From(config), BackupSources.From(config, DataPaths.DataDirFrom(config, env.ContentRootPath), env.ContentRootPath),
               dbFactory, status, time, log)
    {
    }

    internal BackupService(BackupOptions options, BackupSources sources,
        IDbContextFactory<ApplicationDbContext> dbFactory, BackupStatusStore status,
        TimeProvider time, ILogger<BackupService> log)
    {
        _options = options;
        _sources = sources;
        // A blank Backup:Path falls back to "backups", and the path is resolved by
        // DataPaths.Resolve against the data directory.
        _root = DataPaths.Resolve(string.IsNullOrWhiteSpace(options.Path) ? "backups" : options.Path, sources.DataDir);
        _dbFactory = dbFactory;
        _status = status;
        _time = time;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Returning ends only this background service; the host keeps serving.
        if (!_options.Enabled)
        {
            _log.LogInformation("Scheduled backups are off (Backup:Enabled=false)");
            return;
        }

        // BackupSet.Create needs a database file and would throw on every run without one, so no
        // schedule is started.
        if (_sources.SqliteFile is null)
        {
            _log.LogInformation("Scheduled backups are off: the database is not a file");
            return;
        }

        // A malformed time is only warned about; every read of TimeOfDay falls back to
        // DefaultTime.
        if (_options.TimeOfDay is null)
            _log.LogWarning("Backup:Time '{Time}' is not HH:mm; using {Default:HH\\:mm}", _options.Time, BackupOptions.DefaultTime);
        _log.LogInformation("Backups run daily at {Time:HH\\:mm} (server time) into {Root}, keeping {Keep}",
            _options.TimeOfDay ?? BackupOptions.DefaultTime, _root, Math.Max(1, _options.Keep));

        try
        {
            // Nothing runs during the first StartDelay. A slot missed while the server was down is
            // caught up on the first check after that.
            await Task.Delay(StartDelay, _time, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                await RunIfDueAsync(stoppingToken);
                // The poll interval bounds how late a run starts after its slot: at most about 30
                // seconds.
                await Task.Delay(Poll, _time, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// The newest backup slot that has already come around. Exposed so the time arithmetic is testable
    /// without a clock.
    /// </summary>
    internal static DateTime LastSlotUtc(DateTime nowUtc, TimeOnly at, TimeZoneInfo zone)
    {
        // Work on the local calendar date and step back day by day. For example, at 01:30 local
        // time with a 03:00 slot, today's 03:00 is still ahead, so yesterday's 03:00 is returned.
        var local = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, zone).Date;
        for (var back = 0; back <= 2; back++)
        {
            var candidate = DateTime.SpecifyKind(local.AddDays(-back) + at.ToTimeSpan(), DateTimeKind.Unspecified);
            // An hour that does not exist on this day (spring forward) runs an hour later.
            if (zone.IsInvalidTime(candidate))
                candidate = candidate.AddHours(1);
            // An ambiguous local time (fall back) is taken as standard time by ConvertTimeToUtc.
            var utc = TimeZoneInfo.ConvertTimeToUtc(candidate, zone);
            if (utc <= nowUtc)
                return utc;
        }
        // This is reached only if no candidate in three days lies in the past. A slot one day back
        // makes a run due unless one was attempted within the last day.
        return nowUtc.AddDays(-1);
    }

    /// <summary>True when a backup was started.</summary>
    internal async Task<bool> RunIfDueAsync(CancellationToken ct)
    {
        var nowUtc = _time.GetUtcNow().UtcDateTime;
        var slot = LastSlotUtc(nowUtc, _options.TimeOfDay ?? BackupOptions.DefaultTime, _time.LocalTimeZone);
        // The attempt time is compared, not the success time, so a failed or skipped run is not
        // retried until the next slot.
        var last = _status.Current.LastAttemptUtc;
        if (last is not null && last.Value >= slot)
            return false;

        await RunAsync(ct);
        return true;
    }

    internal async Task RunAsync(CancellationToken ct)
    {
        var started = _time.GetUtcNow().UtcDateTime;
        // Recorded before any work, so a run that throws or is cancelled still uses up this slot.
        _status.Update(s => s with { LastAttemptUtc = started });

        // Check the live database first; the result is recorded in the status and in the manifest.
        var live = await Task.Run(() => CheckLiveDatabase(ct), ct);
        _status.Update(s => s with { LiveCheckUtc = started, LiveCheck = live });
        // A failed check does not stop the backup; it changes only whether pruning happens.
        if (live != "ok")
            _log.LogCritical("PRAGMA quick_check on the live database reported: {Result}. " +
                "Restore the newest good backup with Cyrerix --restore; no older backup is deleted until the check passes again", live);

        // A negative minimum counts as zero. Example: a 500 MB database, a 20 MB WAL and
        // MinFreeDiskMegabytes 1024 require 1544 MB.
        var required = BackupSet.RequiredBytes(_sources, _options.IncludeBlobs) + Math.Max(0, _options.MinFreeDiskMegabytes) * 1024L * 1024L;
        var free = FreeBytes(_root);
        // When free space is unknown (null), the backup runs anyway.
        if (free is { } available && available < required)
        {
            var reason = $"{available / (1024 * 1024)} MB free on the backup volume, {required / (1024 * 1024)} MB needed";
            _log.LogWarning("Backup skipped: {Reason} ({Root})", reason, _root);
            // A skip replaces any earlier error, so the status shows only the latest outcome.
            _status.Update(s => s with { LastSkipped = reason, LastError = null });
            return;
        }

        try
        {
            // The same started time names the folder, stamps the manifest and goes into the
            // status, so all three match.
            var result = await Task.Run(() => BackupSet.Create(_sources, _root, _options.IncludeBlobs, started, liveCheck: live, log: _log), ct);
            _status.Update(s => s with
            {
                LastSuccessUtc = started,
                LastError = null,
                LastSkipped = null,
                LastBackupPath = result.Folder,
                LastBackupBytes = result.Bytes,
            });
            _log.LogInformation("Backup written to {Folder} ({Megabytes:0.0} MB, {Files} files)",
                result.Folder, result.Bytes / 1_048_576.0, result.Manifest.Files.Count);

            // A backup that came out of a corrupt database is a snapshot of the corruption; it is kept (it
            // may be the only thing left) but it does not get to push out a good one.
            if (live == "ok")
                foreach (var removed in BackupSet.Prune(_root, _options.Keep, _log))
                    _log.LogInformation("Old backup deleted: {Folder}", removed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown cancellation propagates to ExecuteAsync, which swallows it.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Backup into {Root} failed", _root);
            // Other failures are recorded rather than thrown, so the polling loop survives.
            // LastAttemptUtc is already set, so there is no retry before the next slot.
            _status.Update(s => s with { LastError = ex.Message, LastSkipped = null });
        }
    }

    /// <summary>
    /// Runs <c>PRAGMA quick_check</c> through a fresh context. Returns "ok", "no answer", or up to five
    /// of the problems it reports.
    /// </summary>
    private string CheckLiveDatabase(CancellationToken ct)
    {
        try
        {
            using var db = _dbFactory.CreateDbContext();
            db.Database.OpenConnection();
            using var cmd = db.Database.GetDbConnection().CreateCommand();
            cmd.CommandText = "PRAGMA quick_check";
            // The timeout is 600 seconds, because a quick_check of a large file can take minutes.
            cmd.CommandTimeout = 600;
            using var reader = cmd.ExecuteReader();
            var rows = new List<string>();
            // Only the first five reported problems are kept.
            while (reader.Read() && rows.Count < 5)
            {
                ct.ThrowIfCancellationRequested();
                rows.Add(reader.GetString(0));
            }
            // Healthy means exactly one row reading "ok" in any case. Anything else is returned as
            // text.
            return rows.Count == 1 && string.Equals(rows[0], "ok", StringComparison.OrdinalIgnoreCase)
                ? "ok"
                : rows.Count == 0 ? "no answer" : string.Join("; ", rows);
        }
        catch (SqliteException ex)
        {
            // An error opening or checking the database becomes the result, so it counts as not
            // ok.
            return ex.Message;
        }
    }
}
