using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;
public partial class SensorDataService
{
    public async Task UpdateOutputStateAsync(int sensorId, string stateJson, DateTime at)
    {
        // Hot path (one call per output reading): direct atomic UPDATE, no entity load.
        // Does not touch UpdatedAt.
        using var db = await _dbFactory.CreateDbContextAsync();

        await db.Sensors
            .Where(s => s.Id == sensorId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.StateJson, stateJson)
                .SetProperty(x => x.StateUpdatedAt, at));
    }

    public async Task SetCurrentValueNowAsync(int sensorId, double value, DateTime at)
    {
        // Hot path: direct atomic UPDATE, no entity load/save.
        // CurrentValue and LastSeen are refreshed and the status is set to Ok
        // because this is data-derived.
        using var db = await _dbFactory.CreateDbContextAsync();

        await db.Sensors
            .Where(s => s.Id == sensorId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.CurrentValue, value)
                .SetProperty(x => x.LastSeen, at)
                .SetProperty(x => x.Status, SensorStatus.Online));
    }

    public async Task<int> AddReadingAsync(int sensorId, double value, bool monitorUptime = true, double? latitude = null, double? longitude = null, string? unit = null)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        var reading = new SensorReading
        {
            SensorId = sensorId,
            Value = value,
            Latitude = latitude,
            Longitude = longitude,
            Unit = string.IsNullOrWhiteSpace(unit) ? null : unit
        };

        db.SensorReadings.Add(reading);
        await db.SaveChangesAsync();

        // The Sensor roll-up is handed to the WriteBuffer instead of being
        // written on the ingest path.
        _writeBuffer.EnqueueSensorStatus(sensorId, value, monitorUptime);

        return reading.Id;
    }

    public async Task<List<Sensor>> GetAllSensorsForUserAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        return await db.Sensors.Include(s => s.Site).Where(s => s.Site.TenantId == tenantId).ToListAsync();
    }

    public async Task<DashboardStats> GetDashboardStatsAsync(int tenantId)
    {
        var sites = await GetUserSitesSlimAsync(tenantId);
        var persons = await GetUserPersonsAsync(tenantId);
        var ongoing = await GetOngoingIncidentBreakdownAsync(tenantId);
        var lastIncidentAt = await GetLastIncidentAtAsync(tenantId);

        return DashboardStatsBuilder.Build(sites, persons, ongoing, lastIncidentAt);
    }

    public async Task<Rule?> GetRuleAsync(int ruleId, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Rules.FirstOrDefaultAsync(r => r.Id == ruleId && r.TenantId == tenantId);
    }

    public async Task<List<Rule>> GetTenantRulesAsync(int tenantId, int? siteId = null)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var q = db.Rules.Where(r => r.TenantId == tenantId);
        // With a siteId, tenant-wide rules (null SiteId) are included alongside that site's rules.
        if (siteId.HasValue) q = q.Where(r => r.SiteId == null || r.SiteId == siteId.Value);
        return await q.OrderBy(r => r.Name).ToListAsync();
    }

    public async Task<List<RuleListEntry>> GetRuleListAsync(int tenantId)
    {
        var dayAgo = DateTime.UtcNow.AddHours(-24);

        // The four queries run concurrently, each through OnWorkerAsync, and are joined by
        // Task.WhenAll below; the awaits after it only unwrap finished tasks.
        var rulesTask = OnWorkerAsync(db => db.Rules
            .Where(r => r.TenantId == tenantId)
            .OrderBy(r => r.Name)
            .ToListAsync());

        var siteNamesTask = OnWorkerAsync(db => db.Sites
            .Where(s => s.TenantId == tenantId)
            .Select(s => new { s.Id, s.Name })
            .ToDictionaryAsync(s => s.Id, s => s.Name));

        var lastFiredTask = OnWorkerAsync(db => db.RuleFirings
            .Where(f => f.TenantId == tenantId)
            .GroupBy(f => f.RuleId)
            .Select(g => new { RuleId = g.Key, At = g.Max(f => f.FiredAt) })
            .ToDictionaryAsync(x => x.RuleId, x => x.At));

        // The filter keeps ongoing incidents plus any triggered in the last 24 hours, so a group
        // can hold an ongoing row older than a day (counted in Ongoing, not Recent) or a resolved
        // recent one (counted in Recent only).
        var incidentsTask = OnWorkerAsync(db => db.Incidents
            .Where(i => i.TenantId == tenantId)
            .Where(i => i.Status == IncidentStatus.Ongoing || i.TriggeredAt >= dayAgo)
            .GroupBy(i => i.RuleId)
            .Select(g => new
            {
                RuleId = g.Key,
                Ongoing = g.Count(i => i.Status == IncidentStatus.Ongoing),
                Recent = g.Count(i => i.TriggeredAt >= dayAgo)
            })
            .ToDictionaryAsync(x => x.RuleId, x => (x.Ongoing, x.Recent)));

        await Task.WhenAll(rulesTask, siteNamesTask, lastFiredTask, incidentsTask);

        var rules = await rulesTask;
        var siteNames = await siteNamesTask;
        var lastFired = await lastFiredTask;
        var incidents = await incidentsTask;

        // An empty rule list short-circuits only after all four queries have finished; the other
        // dictionaries are then discarded.
        if (rules.Count == 0) return [];

        // A rule without entries falls back to defaults: no last firing, and (0, 0) incident
        // counts from the default tuple. A SiteId whose site is not in this tenant's names yields
        // a null site name.
        // A rule needs attention when it is enabled but has no condition and no actions.
        return rules.Select(r => new RuleListEntry
        {
            Rule = r,
            SiteName = r.SiteId.HasValue && siteNames.TryGetValue(r.SiteId.Value, out var sn) ? sn : null!,
            LastFiredAt = lastFired.TryGetValue(r.Id, out var at) ? at : null,
            OngoingIncidents = incidents.GetValueOrDefault(r.Id).Ongoing,
            IncidentsLast24h = incidents.GetValueOrDefault(r.Id).Recent,
            NeedsAttention = r.IsEnabled && !r.HasCondition && r.ThenActionsJson.Trim() is "[]" or ""
        }).ToList();
    }

    public async Task<Rule> CreateRuleAsync(Rule rule)
    {
        if (rule.SiteId is int sid && !await SiteBelongsToTenantAsync(sid, rule.TenantId))
            throw new UnauthorizedAccessException("The place belongs to another organisation.");
        using (var db = await _dbFactory.CreateDbContextAsync())
        {
            db.Rules.Add(rule);
            await db.SaveChangesAsync();
        }
        // The cache reload runs after the context is disposed, so it sees the committed row.
        await _ruleCache.ReloadTenantAsync(rule.TenantId);
        return rule;
    }

    public async Task UpdateRuleAsync(Rule rule)
    {
        using (var db = await _dbFactory.CreateDbContextAsync())
        {
            // Require the stored row to be this org's rule rather than trusting the id alone.
            var owned = await db.Rules.AnyAsync(r => r.Id == rule.Id && r.TenantId == rule.TenantId);
            if (!owned)
                throw new UnauthorizedAccessException("The rule belongs to another organisation.");
            if (rule.SiteId is int sid && !await SiteBelongsToTenantAsync(sid, rule.TenantId))
                throw new UnauthorizedAccessException("The place belongs to another organisation.");
            db.Rules.Update(rule);
            await db.SaveChangesAsync();
        }
        await _ruleCache.ReloadTenantAsync(rule.TenantId);
    }

    public async Task DeleteRuleAsync(int ruleId, int tenantId)
    {
        using (var db = await _dbFactory.CreateDbContextAsync())
        {
            // Scope to the tenant: require this org's rule rather than trusting the id alone.
            var rule = await db.Rules.FirstOrDefaultAsync(r => r.Id == ruleId && r.TenantId == tenantId);
            // A missing or foreign rule returns quietly, so callers cannot tell it apart from a
            // successful delete.
            if (rule is null) return; // nothing of ours — no deletion, no reload
            db.Rules.Remove(rule);
            await db.SaveChangesAsync();
        }
        await _ruleCache.ReloadTenantAsync(tenantId);
    }

    /// <summary>Flip a rule's enabled flag without loading it, stamp UpdatedAt,
    /// then reload the tenant's rules.</summary>
    public async Task SetRuleEnabledAsync(int ruleId, int tenantId, bool enabled)
    {
        using (var db = await _dbFactory.CreateDbContextAsync())
        {
            // This runs even when the id matches no row of this tenant, and the reload still
            // follows.
            await db.Rules
                .Where(r => r.Id == ruleId && r.TenantId == tenantId)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(r => r.IsEnabled, enabled)
                    .SetProperty(r => r.UpdatedAt, DateTime.UtcNow));
        }
        await _ruleCache.ReloadTenantAsync(tenantId);
    }

    public async Task<List<Geofence>> GetGeofencesAsync(int tenantId, int? siteId = null)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Geofences.AsNoTracking()
            .Where(g => g.TenantId == tenantId && (siteId == null || g.SiteId == siteId))
            .OrderBy(g => g.Name)
            .ToListAsync();
    }

    public async Task<Geofence> CreateGeofenceAsync(Geofence fence, int tenantId)
    {
        // Reject a SiteId that belongs to another tenant before stamping the row.
        if (fence.SiteId is int sid && !await SiteBelongsToTenantAsync(sid, tenantId))
            throw new UnauthorizedAccessException("The place belongs to another organisation.");

        // TenantId is set from the caller, overwriting whatever the incoming object carried.
        fence.TenantId = tenantId;
        using var db = await _dbFactory.CreateDbContextAsync();
        db.Geofences.Add(fence);
        await db.SaveChangesAsync();
        return fence;
    }

    public async Task UpdateGeofenceAsync(Geofence fence, int tenantId)
    {
        // Never trust the id alone; require the row to be THIS org's.
        using var db = await _dbFactory.CreateDbContextAsync();
        // The tenant check runs before the site check, so a foreign geofence is rejected even with
        // a valid SiteId.
        var row = await db.Geofences.FirstOrDefaultAsync(g => g.Id == fence.Id && g.TenantId == tenantId)
                  ?? throw new UnauthorizedAccessException("The geofence belongs to another organisation.");
        if (fence.SiteId is int sid && !await SiteBelongsToTenantAsync(sid, tenantId))
            throw new UnauthorizedAccessException("The place belongs to another organisation.");

        // Fields are copied onto the tracked row one by one, so TenantId and Id on the incoming
        // object are never written.
        row.Name = fence.Name;
        row.SiteId = fence.SiteId;
        row.Kind = fence.Kind;
        row.CenterLat = fence.CenterLat;
        row.CenterLng = fence.CenterLng;
        row.RadiusMeters = fence.RadiusMeters;
        row.PolygonJson = fence.PolygonJson;
        await db.SaveChangesAsync();
    }

    public async Task DeleteGeofenceAsync(int id, int tenantId)
    {
        // Delete straight against the database — no need to load the entity first.
        // (Bulk op runs immediately, outside the change tracker; fine for a delete.)
        using var db = await _dbFactory.CreateDbContextAsync();
        // An id that is unknown or belongs to another tenant deletes zero rows without an error.
        await db.Geofences
            .Where(g => g.Id == id && g.TenantId == tenantId)
            .ExecuteDeleteAsync();
    }

    /// <summary>True when the site exists and its TenantId matches, so a
    /// client-supplied SiteId cannot reference another tenant's place.</summary>
    private async Task<bool> SiteBelongsToTenantAsync(int siteId, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Sites.AnyAsync(s => s.Id == siteId && s.TenantId == tenantId);
    }

    public async Task<List<Incident>> GetSiteIncidentsAsync(int siteId, int count = 100)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Results are newest first; count caps the list, and the query is not tenant-scoped.
        return await db.Incidents
            .Where(i => i.SiteId == siteId)
            .OrderByDescending(i => i.TriggeredAt)
            .Take(count)
            .ToListAsync();
    }

    public async Task<int> GetUnreadIncidentCountAsync(int siteId)
    {
        // Cheap COUNT(*) for sidebars/nav.
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Incidents.CountAsync(i => i.SiteId == siteId && !i.IsRead);
    }

    /// <summary>Resolve in one round trip; only an ongoing row is touched,
    /// an already-resolved id is silently skipped. The given name is stamped
    /// into ResolvedBy.</summary>
    public async Task ResolveIncidentAsync(int incidentId, int tenantId, string? resolvedBy = null)
    {
        // Scope to the tenant: the WHERE pins the row to this org.
        using var db = await _dbFactory.CreateDbContextAsync();
        var affected = await db.Incidents
            .Where(i => i.Id == incidentId && i.TenantId == tenantId && i.Status == IncidentStatus.Ongoing)
            .ExecuteUpdateAsync(s => s
                .SetProperty(i => i.Status, IncidentStatus.Resolved)
                .SetProperty(i => i.ResolvedAt, DateTime.UtcNow)
                .SetProperty(i => i.ResolvedBy, resolvedBy)
                .SetProperty(i => i.IsRead, true));

        // A call that matched nothing (wrong tenant, unknown id, already resolved) sends no
        // notification.
        if (affected > 0 && _incidentUpdates != null)
            await _incidentUpdates.NotifyAsync(tenantId);
    }

    public async Task<int> ResolveIncidentsAsync(IReadOnlyCollection<int> incidentIds, int tenantId, string? resolvedBy = null)
    {
        // An empty collection returns 0 without opening a context or sending a notification.
        if (incidentIds.Count == 0) return 0;

        // Duplicates are removed before the IN list is built, so repeated ids add no extra
        // parameters; the returned count reflects rows actually changed, never the input size.
        var ids = incidentIds.Distinct().ToList();
        using var db = await _dbFactory.CreateDbContextAsync();
        // One timestamp is shared by every row resolved in this call.
        var now = DateTime.UtcNow;
        // Only this tenant's ongoing rows change, so foreign or already-resolved ids are skipped
        // silently and do not raise an error.
        var affected = await db.Incidents
            .Where(i => ids.Contains(i.Id) && i.TenantId == tenantId && i.Status == IncidentStatus.Ongoing)
            .ExecuteUpdateAsync(s => s
                .SetProperty(i => i.Status, IncidentStatus.Resolved)
                .SetProperty(i => i.ResolvedAt, now)
                .SetProperty(i => i.ResolvedBy, resolvedBy)
                .SetProperty(i => i.IsRead, true));

        // Listeners are notified only when at least one row changed, and only when a notifier is
        // present.
        if (affected > 0 && _incidentUpdates != null)
            await _incidentUpdates.NotifyAsync(tenantId);

        return affected;
    }
}
