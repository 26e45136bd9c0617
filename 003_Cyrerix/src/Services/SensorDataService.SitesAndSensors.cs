/*
 * Serves a tenant's site and sensor screens: raw SQL folds sensor readings into hourly counts or
 * per-sensor ten-minute slots, and camera snapshot data comes from the blob store. Site lookups
 * and sensor edits are checked against the tenant, and edits copy the submitted entity over the
 * stored row, then restore the fields the form must not change. Camera addresses are trimmed and
 * validated by NormalizeRtspUrl and, when a camera policy is configured, checked against it. Token
 * rotation saves the new token before the old one is dropped from the caches.
 */
using Microsoft.AspNetCore.Http;
using Cyrerix.Data;
using Cyrerix.Models;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Services.Arming;

namespace Cyrerix.Services;

public partial class SensorDataService
{
    // "yyyy-MM-dd HH" of every hour with ≥1 reading (UTC) for the site since `from`. Grouping
    // on SUBSTR avoids both per-hour round trips and provider-specific date functions.
    private async Task<List<SlotRow>> QuerySiteHourlyCountsAsync(int siteId, DateTime from)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // {0} and {1} are positional placeholders that SqlQueryRaw binds as parameters from siteId
        // and from. The first 13 characters of the text timestamp are the date plus the two-digit
        // hour, matching the parse format below.
        var rows = await db.Database.SqlQueryRaw<HourCountRow>(
            @"SELECT SUBSTR(r.Timestamp, 1, 13) AS Hour, COUNT(*) AS Count
FROM SensorReadings r
WHERE r.Timestamp >= {1} AND r.SensorId IN (SELECT s.Id FROM Sensors s WHERE s.SiteId = {0})
GROUP BY SUBSTR(r.Timestamp, 1, 13)", siteId, from).ToListAsync();

        var result = new List<SlotRow>(rows.Count);
        foreach (var row in rows)
        {
            // A row whose hour text does not parse is dropped. The result carries only the hour
            // and its count; SensorId and the other fields stay zero, and the Kind is Utc.
            if (DateTime.TryParseExact(row.Hour, "yyyy-MM-dd HH", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var ts))
                result.Add(new SlotRow(0, ts, 0, 0, row.Count, 0));
        }
        return result;
    }

    public async Task<Dictionary<int, List<ReadingBucket>>> GetSiteReadingBucketsLast24hAsync(int siteId)
    {
        // With the bucket cache, the cache chooses the start time passed to the query. Without it,
        // every call queries a fixed window of the last 24 hours.
        var slots = _bucketCache is not null
            ? await _bucketCache.GetAsync(siteId, from => QuerySiteSlotsAsync(siteId, from))
            : await QuerySiteSlotsAsync(siteId, DateTime.UtcNow.AddHours(-24));
        // Only sensors with readings in the window get a key. Each list is ordered by the newest
        // timestamp in its slot.
        return slots.GroupBy(s => s.SensorId)
            .ToDictionary(g => g.Key, g => g.OrderBy(s => s.Last).Select(s => new ReadingBucket(s.Last, s.Average, s.Max, s.Count, s.LastValue)).ToList());
    }

    private async Task<List<SlotRow>> QuerySiteSlotsAsync(int siteId, DateTime cutoff)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // SUBSTR(1, 15) keeps the text up to the tens digit of the minutes, so each slot spans ten
        // minutes: readings at 14:31 and 14:37 share one slot, and 14:40 starts the next. The
        // window function finds the newest timestamp in each sensor's slot, and LastValue takes
        // the value stored at it.
        return await db.Database.SqlQueryRaw<SlotRow>(
            @"SELECT SensorId, MAX(Timestamp) AS Last, AVG(Value) AS Average, MAX(Value) AS Max, COUNT(*) AS Count,
       MAX(CASE WHEN Timestamp = NewestInSlot THEN Value END) AS LastValue
FROM (
    SELECT r.SensorId, r.Timestamp, r.Value, SUBSTR(r.Timestamp, 1, 15) AS Slot,
           MAX(r.Timestamp) OVER (PARTITION BY r.SensorId, SUBSTR(r.Timestamp, 1, 15)) AS NewestInSlot
    FROM SensorReadings r
    JOIN Sensors s ON s.Id = r.SensorId
    WHERE s.SiteId = {0} AND r.Timestamp >= {1}
)
GROUP BY SensorId, Slot", siteId, cutoff).ToListAsync();
    }

    public async Task<List<SnapshotTick>> GetCameraSnapshotsAsync(int sensorId, int tenantId, DateTime hourUtc)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // A sensor of another tenant yields an empty list rather than an error.
        var ownsSite = await db.Sensors.AnyAsync(s => s.Id == sensorId && s.Site.TenantId == tenantId);
        if (!ownsSite) return new List<SnapshotTick>();

        // SpecifyKind relabels the value as UTC without shifting it, so a local-kind input is read
        // as if it were UTC.
        var hour = BlobStorageService.HourOf(DateTime.SpecifyKind(hourUtc, DateTimeKind.Utc));
        // Task.Run moves the synchronous blob-store calls off the caller's thread.
        return await Task.Run(() =>
        {
            var meta = _blobs.GetMetaBySensorId(sensorId, hour, hour.AddHours(1));

            // Thumbnail badges need the detection labels of exactly these frames.
            var found = _blobs.GetDetections(meta.Select(p => p.Id).ToList(), tenantId);
            // Labels are null for a frame with no detection record or with an empty item list.
            return meta.Select(p => new SnapshotTick(p.Timestamp, p.Id,
                    found.TryGetValue(p.Id, out var d) && d.Items.Count > 0
                        ? d.Items.Select(i => i.Label).ToList() : null))
                .ToList();
        });
    }

    /// <summary>Hourly camera snapshot counts for one site.</summary>
    public Task<Dictionary<int, List<HourCount>>> GetSiteCameraHourlyCountsAsync(int siteId) =>
        Task.Run(() => _blobs.GetHourlyCountsBySiteId(siteId, DateTime.UtcNow.AddHours(-23)));

    public async Task<List<Site>> GetUserSitesAsync(int tenantId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Rows come with their sensors loaded and are not tracked, so changes to them are never
        // saved by this context.
        return await db.Sites.AsNoTracking()
            .Where(s => s.TenantId == tenantId)
            .Include(s => s.Sensors)
            .ToListAsync();
    }

    public async Task<Site?> GetSiteAsync(int id, int tenantId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Returns null both for a missing site and for one owned by another tenant.
        return await db.Sites.AsNoTracking()
            .Include(s => s.Sensors)
            .FirstOrDefaultAsync(s => s.Id == id && s.TenantId == tenantId);
    }

    public async Task<Site> CreateSiteAsync(Site site)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Nothing checks the tenant here; the caller's TenantId is saved as given. After the save,
        // the returned instance carries its generated Id.
        db.Sites.Add(site);
        await db.SaveChangesAsync();
        return site;
    }

    public async Task UpdateSiteAsync(Site site)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The lookup is by Id alone; ownership is checked on the next line.
        var existing = await db.Sites.FirstOrDefaultAsync(s => s.Id == site.Id)
                       ?? throw new InvalidOperationException($"Place {site.Id} does not exist.");
        // A TenantId of 0 on the incoming site skips the ownership check, and the stored tenant is
        // kept either way.
        if (site.TenantId != 0 && site.TenantId != existing.TenantId)
            throw new UnauthorizedAccessException("The place does not belong to your organisation.");
        // SetValues copies every scalar property, including TenantId and CreatedAt, so both are
        // captured first and restored after the copy.
        var tenantId = existing.TenantId; var createdAt = existing.CreatedAt;
        db.Entry(existing).CurrentValues.SetValues(site);
        existing.TenantId = tenantId;      // never changed through this path
        existing.CreatedAt = createdAt;
        await db.SaveChangesAsync();
    }

    // ---------- Sensors ----------

    public static string? NormalizeRtspUrl(string? rtspUrl)
    {
        // A null or blank address becomes null, which clears the camera address.
        if (string.IsNullOrWhiteSpace(rtspUrl)) return null;
        var trimmed = rtspUrl.Trim();
        // An address the validator rejects throws ArgumentException with the validator's message.
        if (!Cyrerix.Edge.Camera.RtspUrl.TryValidate(trimmed, out var error))
            throw new ArgumentException(error, nameof(rtspUrl));
        return trimmed;
    }

    public async Task<Sensor> CreateSensorAsync(Sensor sensor, int tenantId)
    {
        // The address is normalised before the policy check, so the policy sees the trimmed value
        // that will be stored.
        sensor.RtspUrl = NormalizeRtspUrl(sensor.RtspUrl);
        // SSRF guard — the camera address must pass the address policy.
        if (_cameraPolicy != null) await _cameraPolicy.EnsureAllowedAsync(sensor.RtspUrl, hasEdgeSecret: sensor.EdgeSecretHash != null);
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The site must belong to the caller's organisation.
        if (sensor.SiteId is null
            || !await db.Sites.AnyAsync(s => s.Id == sensor.SiteId && s.TenantId == tenantId))
        {
            _log.LogWarning("Refused to create sensor in site {SiteId} for tenant {TenantId}: site not in tenant",
                sensor.SiteId, tenantId);
            throw new UnauthorizedAccessException("The selected place does not belong to your organisation.");
        }
        // The zone (when given) must belong to the very same site.
        await ZoneService.EnsureZoneInSiteAsync(db, sensor.ZoneId, sensor.SiteId);
        db.Sensors.Add(sensor);
        await db.SaveChangesAsync();
        // Registration runs after the save, so the cache sees the stored Id.
        await RegisterInCacheAsync(sensor);
        return sensor;
    }

    public async Task UpdateSensorAsync(Sensor sensor)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The zone is checked against the incoming SiteId, before the stored row is loaded.
        await ZoneService.EnsureZoneInSiteAsync(db, sensor.ZoneId, sensor.SiteId);
        var existing = await db.Sensors.FirstOrDefaultAsync(s => s.Id == sensor.Id)
                       ?? throw new InvalidOperationException($"Sensor {sensor.Id} does not exist.");
        // Re-check the SSRF guard only when the address actually changes, so an unchanged
        // address that no longer passes the policy doesn't block saving other settings.
        if (!string.Equals(existing.RtspUrl, sensor.RtspUrl, StringComparison.Ordinal))
        {
            // The comparison is ordinal and runs before trimming, so an edit that only adds
            // surrounding spaces still counts as a change and is normalised here.
            sensor.RtspUrl = NormalizeRtspUrl(sensor.RtspUrl);
            if (_cameraPolicy != null) await _cameraPolicy.EnsureAllowedAsync(sensor.RtspUrl, hasEdgeSecret: existing.EdgeSecretHash != null);
        }
        // Null, zero and negative intervals become null; a positive value such as 30 is kept as
        // is.
        sensor.SnapshotIntervalSeconds = sensor.SnapshotIntervalSeconds is > 0 ? Math.Max(1, sensor.SnapshotIntervalSeconds.Value) : null;
        // Only negative archive intervals become null; zero is kept.
        if (sensor.SnapshotArchiveIntervalSeconds is < 0) sensor.SnapshotArchiveIntervalSeconds = null;
        var status = existing.Status; var current = existing.CurrentValue; var seen = existing.LastSeen;
        var stateJson = existing.StateJson; var stateAt = existing.StateUpdatedAt;
        var detectionJson = existing.DetectionJson;
        var edgeSecretHash = existing.EdgeSecretHash;
        // The alarm limits and hysteresis are restored too, so values the form sends for them are
        // discarded.
        var high = existing.HighLimit; var low = existing.LowLimit;
        var hyst = existing.LimitHysteresis;
        // The old site is captured before SetValues so that a move between sites can be detected
        // after the save.
        var oldSiteId = existing.SiteId;
        var token = existing.Token;
        db.Entry(existing).CurrentValues.SetValues(sensor);
        existing.Token = token;       // never rotated through this path
        // Runtime state is owned by the ingest path, not this form — it may legitimately change while the
        // pane is open and must never be rolled back by a save.
        existing.Status = status;
        existing.CurrentValue = current;
        existing.LastSeen = seen;
        existing.StateJson = stateJson;
        existing.StateUpdatedAt = stateAt;
        existing.DetectionJson = detectionJson;
        // Device credential — the form never carries it, so the SetValues above would reset it.
        existing.EdgeSecretHash = edgeSecretHash;
        existing.HighLimit = high; existing.LowLimit = low;
        existing.LimitHysteresis = hyst;
        await db.SaveChangesAsync();

        // Leaving a site drops the sensor from its old site's arming profiles.
        if (oldSiteId is int fromSiteId && oldSiteId != existing.SiteId)
            await LeaveProfilesAsync(db, existing.Id, fromSiteId, existing.SiteId);

        await RegisterInCacheAsync(existing);
    }

    // Removes the sensor from its arming profiles and refreshes the affected sites' evaluators.
    private async Task LeaveProfilesAsync(
        ApplicationDbContext db, int sensorId, int fromSiteId, int? toSiteId)
    {
        // This deletes every profile link of the sensor, whichever site the profile belongs to.
        var removed = await db.ArmingProfileSensors.Where(m => m.SensorId == sensorId).ExecuteDeleteAsync();
        // With no link removed, or with no arming service, nothing is refreshed.
        if (removed == 0 || _arming == null) return;

        // The tenant is read from the old site. If that site no longer exists, no refresh runs.
        var ownerId = await db.Sites.Where(s => s.Id == fromSiteId).Select(s => (int?)s.TenantId).FirstOrDefaultAsync();
        if (ownerId is null) return;

        var tenantId = ownerId.Value;
        // A move to another site refreshes both sites; a move to no site refreshes only the old
        // one.
        IEnumerable<int> siteIds = toSiteId is int toId ? [fromSiteId, toId] : [fromSiteId];
        await _arming.RefreshAsync(tenantId, siteIds);
    }

    /// <summary>Records the RTSP address of the sensor's camera.</summary>
    public async Task UpdateCameraConfigAsync(int sensorId, string? rtspUrl, int tenantId)
    {
        // Normalises like every other camera-URL entry point (the edit form, registration).
        var normalized = NormalizeRtspUrl(rtspUrl);
        // Normalising before this point means a malformed address throws ArgumentException before
        // any database access.
        await using var db = await _dbFactory.CreateDbContextAsync();
        var sensor = await db.Sensors
            .FirstOrDefaultAsync(s => s.Id == sensorId && s.Site.TenantId == tenantId);
        // A missing sensor and another tenant's sensor give the same exception, so the caller
        // cannot tell them apart.
        if (sensor == null)
        {
            _log.LogWarning("Refused to save the camera address of sensor {SensorId} for tenant {TenantId}: sensor not in tenant",
                sensorId, tenantId);
            throw new UnauthorizedAccessException("Sensor not found.");
        }
        // Unlike UpdateSensorAsync, the policy check runs on every call, even when the address is
        // unchanged.
        if (_cameraPolicy != null) await _cameraPolicy.EnsureAllowedAsync(normalized, hasEdgeSecret: sensor.EdgeSecretHash != null);
        sensor.RtspUrl = normalized;
        await db.SaveChangesAsync();
    }

    /// <summary>Rotates a sensor's bearer token (UI-driven). The old token is forgotten once the
    /// new one is saved. Returns the new token.</summary>
    public async Task<Guid> RotateSensorTokenAsync(int sensorId, int tenantId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The sensor belongs to the tenant either through its site or through its person.
        var sensor = await db.Sensors.FirstOrDefaultAsync(s =>
            s.Id == sensorId && (s.SiteId != null && s.Site.TenantId == tenantId
                              || s.PersonId != null && s.Person.TenantId == tenantId));
        if (sensor == null) throw new UnauthorizedAccessException("Sensor not found.");
        var oldToken = sensor.Token;
        sensor.Token = Guid.NewGuid();
        // The old token is forgotten only after the save succeeds, so a failed save leaves the
        // cached old token valid.
        await db.SaveChangesAsync();
        await ForgetTokenAsync(oldToken, sensor, tenantId);
        // Both tokens pass through LogRedaction before they are logged.
        _log.LogInformation("Sensor {SensorId} token rotated: {OldToken} → {NewToken} (tenant {TenantId})",
            sensor.Id, LogRedaction.Token(oldToken), LogRedaction.Token(sensor.Token), tenantId);
        return sensor.Token;
    }

    /// <summary>Rotates a person's token and the tokens of all of its tracker sensors together.
    /// Returns the first tracker's new token, or the person's new token when it has no trackers.</summary>
    public async Task<Guid> RotatePersonTokenAsync(int personId, int tenantId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var person = await db.Persons.FirstOrDefaultAsync(p => p.Id == personId && p.TenantId == tenantId);
        if (person == null) throw new UnauthorizedAccessException("Person not found.");
        // Only PulseTracker sensors are rotated. Ordering by Id makes trackers[0], the returned
        // token, the tracker with the lowest Id.
        var trackers = await db.Sensors.Where(s => s.PersonId == personId && s.Type == SensorType.PulseTracker)
            .OrderBy(s => s.Id).ToListAsync();
        var oldPersonToken = person.Token;
        // Old tokens are kept in the same order as trackers, so index i pairs each tracker with
        // its own old token.
        var oldTrackerTokens = trackers.Select(t => t.Token).ToList();
        person.Token = Guid.NewGuid();
        foreach (var tracker in trackers) tracker.Token = Guid.NewGuid();
        // One save stores the person's token and all tracker tokens together.
        await db.SaveChangesAsync();
        // The person's token is swapped in the token cache directly, while each tracker's old
        // token goes through ForgetTokenAsync.
        _tokenCache.Remove(oldPersonToken);
        _tokenCache.Register(person.Token, tenantId);
        // Forget each tracker's old token.
        for (var i = 0; i < trackers.Count; i++) await ForgetTokenAsync(oldTrackerTokens[i], trackers[i], tenantId);
        _log.LogInformation("Person {PersonId} Pulse token rotated ({Trackers} tracker(s), tenant {TenantId})",
            personId, trackers.Count, tenantId);
        return trackers.Count > 0 ? trackers[0].Token : person.Token;
    }
}
