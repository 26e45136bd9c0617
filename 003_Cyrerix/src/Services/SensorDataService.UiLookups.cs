/*
 * Read-only lookups for the UI: a raw SQL bucketing of one sensor's last 24 hours, one camera's
 * slice of the site-wide hourly counts, and small projected lists for admin dropdowns, rule
 * pickers and alarm-panel screens. Most methods open their own short-lived context from
 * _dbFactory, read without tracking and filter by tenant, reaching it through the owning site or
 * panel when the row has no tenant column. Projected entities carry only the listed fields; every
 * other property keeps its default.
 */
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>Sensor live/history/device/rule/alarm-panel lookup queries for the UI.</summary>
public partial class SensorDataService
{
    /// <summary>Last 24h of reading activity for one sensor, bucketed per 10-minute slot.
    /// Value is the newest reading in the slot; average/peak/count cover every reading in it.</summary>
    public async Task<List<ReadingBucket>> GetSensorReadingBucketsLast24hAsync(int sensorId, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // The cutoff is a rolling window ending now in UTC, not calendar midnight.
        var from = DateTime.UtcNow.AddHours(-24);
        // Slots come from the first 15 characters of the stored text timestamp, so with a
        // "yyyy-MM-dd HH:mm" layout every reading from HH:30 to HH:39 shares one slot. The window
        // function marks each row with its slot's newest timestamp, and the CASE keeps only that
        // row's value; MAX picks one if two readings tie on that timestamp. The {n} placeholders
        // are sent as parameters, and ORDER BY Last returns the buckets oldest first.
        var rows = await db.Database
            .SqlQueryRaw<SensorSlotRow>(
                "SELECT MAX(Timestamp) AS Last, AVG(Value) AS Average, MAX(Value) AS Max, COUNT(*) AS Count,\r\n       MAX(CASE WHEN Timestamp = NewestInSlot THEN Value END) AS LastValue\r\nFROM (\r\n    SELECT r.Timestamp, r.Value, SUBSTR(r.Timestamp, 1, 15) AS Slot,\r\n           MAX(r.Timestamp) OVER (PARTITION BY SUBSTR(r.Timestamp, 1, 15)) AS NewestInSlot\r\n    FROM SensorReadings r\r\n    JOIN Sensors s ON s.Id = r.SensorId\r\n    JOIN Sites st ON st.Id = s.SiteId\r\n    WHERE r.SensorId = {0} AND st.TenantId = {1} AND r.Timestamp >= {2}\r\n)\r\nGROUP BY Slot\r\nORDER BY Last", sensorId, tenantId, from)
            .ToListAsync();
        // Column aliases in the SQL must match the SensorSlotRow property names for this mapping
        // to receive values.
        return rows.Select(s => new ReadingBucket(s.Last, s.Average, s.Max, s.Count, s.LastValue)).ToList();
    }

    /// <summary>How often one camera analysed motion per hour, taken from the site-wide
    /// per-camera hourly counts; empty when the camera has none.</summary>
    public async Task<List<HourCount>> GetCameraHourlyCountsLast24hAsync(int sensorId, int siteId)
    {
        // The whole site's per-camera counts are loaded, so this costs the same as the site-wide
        // query even for one camera.
        var sensorCounts = await GetSiteCameraHourlyCountsAsync(siteId);
        // A camera with no entry, or a null entry, yields an empty list, so callers never get
        // null.
        return sensorCounts.GetValueOrDefault(sensorId) ?? new List<HourCount>();
    }

    /// <summary>
    /// Runs the query on a thread-pool thread with a context that is disposed once the awaited
    /// query finishes, so the query must fully materialise its result before returning.
    /// </summary>
    private Task<T> OnWorkerAsync<T>(Func<ApplicationDbContext, Task<T>> query) =>
        Task.Run(async () =>
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            return await query(db);
        });

    // ---- admin dropdown lookups ----

    /// <summary>Site row alone, without its sensors.</summary>
    public async Task<Site?> GetSiteWithoutSensorsAsync(int id, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // A site owned by another tenant returns null, exactly as a missing id does.
        return await db.Sites.AsNoTracking().FirstOrDefaultAsync(s => s.Id == id && s.TenantId == tenantId);
    }

    public async Task<List<NamedId>> GetSiteNamesAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Sites.AsNoTracking().Where(s => s.TenantId == tenantId)
            .Select(s => new NamedId(s.Id, s.Name)).ToListAsync();
    }

    public async Task<List<NamedId>> GetSensorNamesAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // The tenant check goes through the sensor's site, which EF turns into a join rather than
        // loading the site.
        return await db.Sensors.AsNoTracking().Where(s => s.Site!.TenantId == tenantId)
            .Select(s => new NamedId(s.Id, s.Name)).ToListAsync();
    }

    public async Task<List<DeviceSensorLine>> GetDeviceSensorLinesAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Only sensors attached to a device are listed; the last argument is true when either a
        // high or a low limit is set.
        return await db.Sensors.AsNoTracking()
            .Where(s => s.DeviceId != null && s.Site!.TenantId == tenantId)
            .Select(s => new DeviceSensorLine(s.Id, s.DeviceId!.Value, s.Name, s.Type, s.CurrentValue, s.Unit, s.Feature,
                s.HighLimit != null || s.LowLimit != null)).ToListAsync();
    }

    /// <summary>Sensors for the rule-condition/source pickers, leaving out public weather sensors.</summary>
    public async Task<List<Sensor>> GetRuleLookupSensorsAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Public weather sensors are excluded, and only the fields the pickers read are filled in.
        return await db.Sensors.AsNoTracking().Where(s => s.Site!.TenantId == tenantId && s.Type != SensorType.WeatherPublic)
            .Select(s => new Sensor { Id = s.Id, Name = s.Name, Type = s.Type, SiteId = s.SiteId,
                OutputJson = s.OutputJson, DetectionJson = s.DetectionJson }).ToListAsync();
    }

    public async Task<List<Person>> GetRuleLookupPersonsAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Persons.AsNoTracking().Where(p => p.TenantId == tenantId)
            .Select(p => new Person { Id = p.Id, Name = p.Name }).ToListAsync();
    }

    public async Task<List<AlarmPanel>> GetRuleLookupPanelsAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.AlarmPanels.AsNoTracking().Where(p => p.TenantId == tenantId)
            .Select(p => new AlarmPanel { Id = p.Id, Name = p.Name }).ToListAsync();
    }

    public async Task<List<Geofence>> GetRuleLookupGeofencesAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Geofences, schedules and zones come back sorted by name; sites, sensors, persons and
        // panels above have no ordering.
        return await db.Geofences.AsNoTracking().Where(g => g.TenantId == tenantId).OrderBy(g => g.Name)
            .Select(g => new Geofence { Id = g.Id, TenantId = g.TenantId, SiteId = g.SiteId, Name = g.Name }).ToListAsync();
    }

    public async Task<List<Schedule>> GetRuleLookupSchedulesAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Schedules.AsNoTracking().Where(s => s.TenantId == tenantId).OrderBy(s => s.Name)
            .Select(s => new Schedule { Id = s.Id, TenantId = s.TenantId, Name = s.Name, TimeZoneId = s.TimeZoneId }).ToListAsync();
    }

    public async Task<List<Zone>> GetRuleLookupZonesAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Zones.AsNoTracking().Where(z => z.TenantId == tenantId).OrderBy(z => z.Name)
            .Select(z => new Zone { Id = z.Id, TenantId = z.TenantId, SiteId = z.SiteId, ParentZoneId = z.ParentZoneId, Name = z.Name }).ToListAsync();
    }

    public async Task<List<AlarmPanelRow>> GetAlarmPanelRowsAsync(int tenantId, int? siteId = null)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // A null siteId lists panels from every site. The site name is null for a panel with no
        // site, and the zone count is computed in the query.
        return await db.AlarmPanels.AsNoTracking()
            .Where(p => p.TenantId == tenantId && (siteId == null || p.SiteId == siteId))
            .OrderBy(p => p.Name)
            .Select(p => new AlarmPanelRow(p.Id, p.Name, p.Description, p.AccountCode, p.Status, p.LastSeen, p.SiteId,
                p.Site == null ? null : p.Site.Name, p.Zones.Count))
            .ToListAsync();
    }

    public async Task<AlarmPanel?> GetTenantAlarmPanelAsync(int id, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Returns null both for an unknown id and for a panel that belongs to another tenant.
        return await db.AlarmPanels.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id && p.TenantId == tenantId);
    }

    public async Task<List<AlarmPanelZone>> GetPanelZoneRowsAsync(int panelId, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Tenant is checked through the parent panel, so a panelId from another tenant gives an
        // empty list; rows are ordered by zone number.
        return await db.AlarmPanelZones.AsNoTracking()
            .Where(z => z.PanelId == panelId && z.Panel!.TenantId == tenantId)
            .OrderBy(z => z.ZoneNumber)
            .Select(z => new AlarmPanelZone { Id = z.Id, PanelId = z.PanelId, ZoneNumber = z.ZoneNumber, ZoneName = z.ZoneName, SensorId = z.SensorId })
            .ToListAsync();
    }
}
