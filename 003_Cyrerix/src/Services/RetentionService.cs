using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services.Clips;
using Cyrerix.Services.Monitoring;

namespace Cyrerix.Services
{
    /// <summary>
    /// Deletes aged-out data so the database does not grow without bound. Runs once an hour after
    /// a short start-up delay.
    ///
    /// Sensor readings, normalized events, person events, raw requests, rule firings, device
    /// commands, resolved incidents, old images and clips, and expired rule variables are deleted
    /// in batches.
    ///
    /// Retention windows (days) come from <c>Retention:EventDays</c>, <c>Retention:ImageDays</c>,
    /// <c>Retention:ResolvedIncidentDays</c> and <c>Retention:ClipDays</c> (defaults 90 / 30 / 365 / 30).
    /// </summary>
    public sealed class RetentionService : BackgroundService
    {
        /// <summary>How often retention runs in routine.</summary>
        internal static readonly TimeSpan Interval = TimeSpan.FromHours(1);

        /// <summary>How often retention may run once the data disk is short on space.</summary>
        internal static readonly TimeSpan LowDiskInterval = TimeSpan.FromMinutes(10);

        /// <summary>How often the self-check wakes to see whether a pass is due — one minute, so the hour also holds when a pass over a backlog has run past it.</summary>
        private static readonly TimeSpan WakeInterval = TimeSpan.FromMinutes(1);

        /// <summary>Rows deleted per statement. Keeps the write locks short under SQLite.</summary>
        public const int BatchSize = 5000;

        /// <summary>The liveness loop a run of this service reports to.</summary>
        public const string LoopName = "retention";

        private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
        private readonly BlobStorageService _blobs;
        private readonly IConfiguration _config;
        private readonly ILogger<RetentionService> _log;
        private readonly IClipStore? _clips;
        private readonly ClipsOptions? _clipOptions;
        private readonly DiskSpaceMonitor? _disk;
        private readonly ServiceLiveness? _liveness;
        private readonly TimeProvider _clock;

        /// <summary>When the last pass ran (null until one has run).</summary>
        private long? _lastPassAt;

        public RetentionService(
            IDbContextFactory<ApplicationDbContext> dbFactory,
            BlobStorageService blobs,
            IConfiguration config,
            ILogger<RetentionService> log,
            IClipStore? clips = null,
            IOptions<ClipsOptions>? clipOptions = null,
            DiskSpaceMonitor? disk = null,
            ServiceLiveness? liveness = null,
            TimeProvider? clock = null)
        {
            // The clip store, clip options, disk monitor and liveness are optional; with no disk
            // monitor the low-disk shortcut never applies, and with no clip store clips are never
            // deleted.
            _disk = disk;
            _liveness = liveness;
            _clock = clock ?? TimeProvider.System;
            _dbFactory = dbFactory;
            _blobs = blobs;
            _config = config;
            _log = log;
            _clips = clips;
            _clipOptions = clipOptions?.Value;
        }

        /// <summary>The most recent pass (null until one has run).</summary>
        public RetentionResult? LastResult { get; private set; }

        protected override Task ExecuteAsync(CancellationToken ct)
        {
            // The loop wakes every minute after a two-minute start-up delay; RunIfDueAsync decides
            // whether a full pass actually happens.
            return ResilientLoop.RunAsync(LoopName, LoopImportance.Optional, interval: WakeInterval,
                pass: RunIfDueAsync, log: _log, stopping: ct, liveness: _liveness, clock: _clock,
                startDelay: TimeSpan.FromMinutes(2), Interval);
        }

        /// <summary>
        /// Whether a pass is due. Due when none has ever run, when an hour has passed, or — so a
        /// data disk with little space left frees it before the hour is up — when the pass is at
        /// least ten minutes old and the disk is short of space.
        /// </summary>
        internal static bool IsDue(TimeSpan? sinceLastPass, bool diskLow) =>
            sinceLastPass is null
            || sinceLastPass >= Interval
            || (diskLow && sinceLastPass >= LowDiskInterval);

        /// <summary>
        /// One pass, gated by <see cref="IsDue"/>. Returns whether it ran. The run loop calls it
        /// once a minute: the gate is a cheap timestamp comparison, so a passing minute costs
        /// effectively nothing.
        /// </summary>
        internal async Task<bool> RunIfDueAsync(CancellationToken ct)
        {
            // Elapsed time comes from the monotonic timestamp of the injected clock, so a
            // wall-clock change cannot skip or repeat a pass, and a test clock can drive the gate.
            TimeSpan? since = _lastPassAt is { } at ? _clock.GetElapsedTime(at) : null;
            // The disk is only consulted between ten minutes and an hour after a pass: before that
            // no early pass is allowed, and after it the hour alone makes the pass due, so the
            // warning below fires only for genuinely early passes.
            bool diskLow = since is { } elapsed && elapsed >= LowDiskInterval && elapsed < Interval && _disk?.IsLow == true;
            if (!IsDue(since, diskLow))
                return false;

            if (diskLow)
                _log.LogWarning("Retention: free disk space is below the threshold, running a pass early");
            // Stamped before the pass, so a pass that throws does not retry every minute.
            _lastPassAt = _clock.GetTimestamp();
            LastResult = await RunOnceAsync(ct);
            return true;
        }

        /// <summary>
        /// Deletes everything past its retention window and returns how much was removed.
        /// </summary>
        public async Task<RetentionResult> RunOnceAsync(CancellationToken ct = default)
        {
            // All cutoffs come from this one start time, so windows stay consistent however long
            // the pass runs; rule variables compare directly against it.
            DateTime started = DateTime.UtcNow;
            int eventDays = _config.GetValue("Retention:EventDays", 90);
            int imageDays = _config.GetValue("Retention:ImageDays", 30);
            int resolvedIncidentDays = _config.GetValue("Retention:ResolvedIncidentDays", 365);
            int clipDays = _config.GetValue("Retention:ClipDays", 30);

            int readings = 0, normalizedEvents = 0, personEvents = 0, rawRequests = 0,
                incidents = 0, images = 0, clips = 0;

            if (eventDays > 0)
            {
                // With the default of 90 days, a pass at midnight on day 100 removes rows stamped
                // before midnight on day 10. A value of zero or less turns off this whole group,
                // including rule firings and device commands.
                DateTime cutoff = started.AddDays(-eventDays);

                // Deleted outright.
                readings = await DeleteBatchedAsync<SensorReading>(db =>
                    db.SensorReadings.Where(r => r.Timestamp < cutoff).OrderBy(r => r.Timestamp), ct);

                normalizedEvents = await DeleteBatchedAsync<NormalizedEvent>(db =>
                    db.NormalizedEvents.Where(e => e.Timestamp < cutoff).OrderBy(e => e.Timestamp), ct);
                personEvents = await DeleteBatchedAsync<PersonEvent>(db =>
                    db.PersonEvents.Where(e => e.Timestamp < cutoff).OrderBy(e => e.Timestamp), ct);

                rawRequests = await DeleteBatchedAsync<RawRequest>(db =>
                    db.RawRequests.Where(r => r.Timestamp < cutoff).OrderBy(r => r.Timestamp), ct);

                // The firing log (audit trail of what the automation did per event).
                int ruleFirings = await DeleteBatchedAsync<RuleFiring>(db =>
                    db.RuleFirings.Where(f => f.FiredAt < cutoff).OrderBy(f => f.FiredAt), ct);
                if (ruleFirings > 0)
                    _log.LogDebug("Retention: deleted {Count} rule firing(s)", ruleFirings);

                // Device command history (rows with a pending revert are kept — they're active state).
                int deviceCommands = await DeleteBatchedAsync<DeviceCommand>(db =>
                    db.DeviceCommands.Where(c => c.RequestedAt < cutoff && c.RevertAt == null).OrderBy(c => c.RequestedAt), ct);
                if (deviceCommands > 0)
                    _log.LogDebug("Retention: deleted {Count} device command(s)", deviceCommands);
            }

            // Zero or less keeps resolved incidents forever.
            if (resolvedIncidentDays > 0)
            {
                DateTime cutoff = started.AddDays(-resolvedIncidentDays);
                // Both the status and a non-null ResolvedAt are required, so a resolved incident
                // without a resolution time is never aged out.
                incidents = await DeleteBatchedAsync<Incident>(db =>
                    db.Incidents.Where(i => i.Status == IncidentStatus.Resolved && i.ResolvedAt != null && i.ResolvedAt < cutoff)
                                .OrderBy(i => i.ResolvedAt), ct);

                // Skip the orphan sweep when nothing was deleted.
                if (incidents > 0)
                {
                    // Notes are not FK-cascaded, so the orphans a cascade would have removed are
                    // swept here instead.
                    using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync(ct);
                    // Deletes every note whose incident no longer exists, not only notes of
                    // incidents removed in this pass, so orphans left by an earlier pass that
                    // failed between the two steps are also removed here.
                    await db.IncidentNotes.Where(n => !db.Incidents.Any(i => i.Id == n.IncidentId))
                            .ExecuteDeleteAsync(ct);
                }
            }

            // The blob deletion is synchronous, so it runs on the thread pool rather than blocking
            // the loop.
            if (imageDays > 0)
            {
                DateTime cutoff = started.AddDays(-imageDays);
                images = await Task.Run(() => _blobs.DeleteOlderThan(cutoff), ct);
            }

            // Two caps for recordings, age first, then a total-size cap that deletes the oldest
            // clips until the store fits — the size pass counts what is left after the age pass.
            if (_clips is not null)
            {
                // Zero or less turns off the age cap, but the size cap below still applies.
                if (clipDays > 0)
                    clips = await _clips.DeleteOlderThanAsync(started.AddDays(-clipDays), ct);

                // A missing, zero or negative MaxTotalBytes leaves the total clip size uncapped.
                if (_clipOptions?.MaxTotalBytes is { } maxBytes && maxBytes > 0)
                    clips += await _clips.EnforceTotalSizeAsync(maxBytes, ct);
            }

            // Expired rule variables.
            int ruleVariables = await DeleteBatchedAsync<RuleVariable>(db =>
                db.RuleVariables.Where(v => v.ExpiresAt != null && v.ExpiresAt < started).OrderBy(v => v.ExpiresAt), ct);
            if (ruleVariables > 0)
                _log.LogDebug("Retention: deleted {Count} expired rule variable(s)", ruleVariables);

            RetentionResult result = new(
                RanAtUtc: started,
                Readings: readings,
                NormalizedEvents: normalizedEvents,
                PersonEvents: personEvents,
                RawRequests: rawRequests,
                Incidents: incidents,
                Images: images,
                Duration: DateTime.UtcNow - started,
                Clips: clips);

            // Rule firings, device commands and rule variables are not part of this sum, so a pass
            // that deleted only those logs "nothing to delete".
            if (readings + normalizedEvents + personEvents + rawRequests + incidents + images + clips > 0)
                _log.LogInformation(
                    "Retention: deleted {Readings} readings, {Norm} normalized events, {Person} person events, {Raw} raw requests, {Incidents} resolved incidents, {Images} images, {Clips} clips in {Duration:g}",
                    readings, normalizedEvents, personEvents, rawRequests, incidents, images, clips, result.Duration);
            else
                _log.LogDebug("Retention: nothing to delete");

            return result;
        }

        /// <summary>Deletes matching rows in batches of <see cref="BatchSize"/>, returning the total removed.</summary>
        private async Task<int> DeleteBatchedAsync<T>(
            Func<ApplicationDbContext, IOrderedQueryable<T>> query, CancellationToken ct) where T : class
        {
            int totalDeleted = 0;
            while (true)
            {
                // A fresh context per batch keeps each batch independent, so nothing carries over
                // from one batch to the next.
                await using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync(ct);
                // Only ids are read, at most BatchSize of them, and the delete then targets
                // exactly those ids; each statement touches a bounded number of rows, so the
                // SQLite write lock is held briefly. The Id column is read by name, so every T
                // passed here needs an int property called Id.
                List<int> ids = await query(db).Select(e => EF.Property<int>(e, "Id")).Take(BatchSize).ToListAsync(ct);
                if (ids.Count == 0)
                    break;

                totalDeleted += await db.Set<T>().Where(e => ids.Contains(EF.Property<int>(e, "Id"))).ExecuteDeleteAsync(ct);

                // A short batch means the query ran out of matches, which saves one empty round
                // trip; a full batch loops again, e.g. 12,000 old rows take batches of 5000, 5000
                // and 2000.
                if (ids.Count < BatchSize)
                    break;
            }
            return totalDeleted;
        }

        /// <summary>What one retention pass removed.</summary>
        public sealed record RetentionResult(
            DateTime RanAtUtc,
            int Readings,
            int NormalizedEvents,
            int PersonEvents,
            int RawRequests,
            int Incidents,
            int Images,
            TimeSpan Duration,
            int Clips = 0);
    }
}
