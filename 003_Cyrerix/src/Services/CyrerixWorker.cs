using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Services.Monitoring;
using Cyrerix.Models;

namespace Cyrerix.Services;

public class CyrerixWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<CyrerixWorker> _logger;
    private readonly HeartbeatService _heartbeat;
    private readonly ServiceLiveness? _liveness;

    // Liveness key + cadence. The worker is the one polling loop that owns
    // offline detection, so it must always be running while the process runs.
    public const string LoopName = "worker";
    private static readonly TimeSpan _interval = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan _onlineWindow = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan _walCheckInterval = TimeSpan.FromSeconds(60);

    private DateTime _startedAt;
    private DateTime _lastWalCheckpoint = DateTime.MinValue;

    /// <summary>
    /// The liveness tracker is optional and is handed to the resilient loop as is, so a null value
    /// just goes through to that loop.
    /// </summary>
    public CyrerixWorker(IServiceScopeFactory scopeFactory, ILogger<CyrerixWorker> logger, HeartbeatService heartbeat, ServiceLiveness? liveness = null)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _heartbeat = heartbeat;
        _liveness = liveness;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Recorded before the loop starts so that the person check can measure how long the worker
        // has been running in this process.
        _startedAt = DateTime.UtcNow;
        _logger.LogInformation("Cyrerix background worker started.");

        // Every 10 seconds the loop runs RunTasksAsync as a required loop under the "worker" key,
        // until the stopping token is cancelled.
        await ResilientLoop.RunAsync(
            LoopName, LoopImportance.Required, _interval, RunTasksAsync,
            _logger, stoppingToken, _liveness);

        _logger.LogInformation("Cyrerix background worker stopped.");
    }

    private async Task RunTasksAsync(CancellationToken ct)
    {
        // Each uptime check runs before its reset step, and each step uses its own scope and
        // DbContext, so the changes of one step are saved before the next one queries.
        await CheckSensorUptimeAsync(ct);
        await ResetUnmonitoredSensorsAsync(ct);
        await CheckPersonUptimeAsync(ct);
        await ResetUnmonitoredPersonsAsync(ct);

        // Because _lastWalCheckpoint starts at DateTime.MinValue, the first pass always
        // checkpoints. A failed checkpoint leaves the timestamp unchanged, so it is tried again on
        // the next 10-second pass.
        if (DateTime.UtcNow - _lastWalCheckpoint >= _walCheckInterval)
            await CheckpointWalAsync(ct);
    }

    private async Task CheckSensorUptimeAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var updateService = scope.ServiceProvider.GetRequiredService<SensorUpdateService>();

        var now = DateTime.UtcNow;

        // Sensors already Offline or Unknown are left out, so each sensor is flagged once per
        // drop. PulseTracker sensors are never checked here.
        var candidates = await db.Sensors
            .Include(s => s.Site)
            .Where(s => s.MonitorUptime
                     && s.UptimeThresholdMinutes != null
                     && s.Status != SensorStatus.Offline
                     && s.Status != SensorStatus.Unknown
                     && s.Type != SensorType.PulseTracker)
            .ToListAsync(ct);

        var markedOffline = new List<Sensor>();
        foreach (var s in candidates)
        {
            // A sensor goes offline once now is at or past LastSeen plus its threshold. For
            // example, with LastSeen at 12:00 and a 5-minute threshold, it stays untouched at
            // 12:04:59 and is marked Offline from 12:05 on.
            if (now < s.LastSeen.AddMinutes(s.UptimeThresholdMinutes!.Value))
                continue;

            s.Status = SensorStatus.Offline;
            markedOffline.Add(s);
        }

        if (markedOffline.Count > 0)
        {
            // All status changes are saved in one call before any notification is sent, so
            // listeners see the saved state.
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("Marked {Count} sensor(s) offline due to uptime threshold.", markedOffline.Count);

            foreach (var s in markedOffline)
            {
                // Sensors whose site is missing are still marked Down but raise no notification.
                if (s.Site != null)
                    await updateService.NotifyAsync(s.Site.TenantId, s.Id);
            }
        }
    }

    private async Task CheckPersonUptimeAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var personUpdateService = scope.ServiceProvider.GetRequiredService<PersonUpdateService>();

        var now = DateTime.UtcNow;

        var candidates = await db.Persons
            .Where(p => p.PulseEnabled
                     && p.MonitorUptime
                     && p.UptimeThresholdMinutes != null
                     && p.Status != PersonStatus.Offline
                     && p.Status != PersonStatus.Unknown)
            .ToListAsync(ct);

        // The run time counts from this worker's start, not from the process start or the last
        // heartbeat.
        var serviceRunTime = now - _startedAt;
        var downtimeGap = _heartbeat.DowntimeGap;

        var markedOffline = candidates
            .Where(p =>
            {
                if (now < p.LastSeen.AddMinutes(p.UptimeThresholdMinutes!.Value))
                    return false;
                // When the heartbeat service reports a downtime gap, a person is only marked
                // offline after the worker has run for at least that person's threshold. For
                // example, with a 5-minute threshold and the worker started at 20:00, a stale
                // person is skipped at 20:03 and flagged from 20:05. Sensors get no such grace.
                if (downtimeGap != null)
                {
                    if (serviceRunTime < TimeSpan.FromMinutes(p.UptimeThresholdMinutes.Value))
                        return false;
                }
                return true;
            })
            .ToList();

        foreach (var p in markedOffline)
            p.Status = PersonStatus.Offline;

        if (markedOffline.Count > 0)
        {
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("Marked {Count} person(s) offline due to uptime threshold.", markedOffline.Count);

            foreach (var p in markedOffline)
                await personUpdateService.NotifyAsync(p.TenantId, p.Id);
        }
    }

    /// <summary>
    /// A person with pulse or uptime monitoring turned off is reset to Unknown, whatever their
    /// LastSeen is. The notification goes to the person's own tenant.
    /// </summary>
    private async Task ResetUnmonitoredPersonsAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var personUpdateService = scope.ServiceProvider.GetRequiredService<PersonUpdateService>();

        var stale = await db.Persons
            .Where(p => (!p.PulseEnabled || !p.MonitorUptime)
                     && p.Status != PersonStatus.Unknown
                     && p.Status != PersonStatus.Unknown)
            .ToListAsync(ct);

        foreach (var p in stale)
            p.Status = PersonStatus.Unknown;

        if (stale.Count > 0)
        {
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("Reset {Count} unmonitored person(s) to Unknown.", stale.Count);

            foreach (var p in stale)
                await personUpdateService.NotifyAsync(p.TenantId, p.Id);
        }
    }

    private async Task ResetUnmonitoredSensorsAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var updateService = scope.ServiceProvider.GetRequiredService<SensorUpdateService>();

        // Unmonitored sensors are only reset after 30 seconds without contact. For example, at
        // 12:00:40 the cutoff is 12:00:10, so a sensor last seen at 12:00:20 keeps its current
        // status.
        var cutoff = DateTime.UtcNow - _onlineWindow;

        var stale = await db.Sensors
            .Include(s => s.Site)
            .Where(s => !s.MonitorUptime
                     && s.Status != SensorStatus.Unknown
                     && s.LastSeen < cutoff)
            .ToListAsync(ct);

        foreach (var s in stale)
            s.Status = SensorStatus.Unknown;

        if (stale.Count > 0)
        {
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("Reset {Count} unmonitored sensor(s) to Unknown.", stale.Count);

            foreach (var s in stale)
            {
                if (s.Site != null)
                    await updateService.NotifyAsync(s.Site.TenantId, s.Id);
            }
        }
    }

    private async Task CheckpointWalAsync(CancellationToken ct)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // PASSIVE checkpoint: checkpoints frames that are safe to move into the
            // main DB without interfering with active readers or writers. Returns:
            // busy (0=done, 1=blocked), wal_pages (frames in WAL), checkpointed (moved to DB).
            await db.Database.OpenConnectionAsync(ct);
            var conn = db.Database.GetDbConnection();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA wal_checkpoint(PASSIVE)";
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            if (reader.Read())
            {
                var walPages = reader.IsDBNull(1) ? -1 : reader.GetInt32(1);
                var moved = reader.IsDBNull(2) ? -1 : reader.GetInt32(2);
                _logger.LogDebug("WAL checkpoint: {WalPages} pages in WAL, {Moved} moved to DB.", walPages, moved);
            }

            _lastWalCheckpoint = DateTime.UtcNow;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "WAL checkpoint failed.");
        }
    }
}
