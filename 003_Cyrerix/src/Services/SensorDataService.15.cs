using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

public partial class SensorDataService
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;

    public SensorDataService(IDbContextFactory<ApplicationDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Builds a filter only and runs no SQL; the caller owns db and must enumerate before disposing
    /// it. Always scoped to tenantId; each non-null argument narrows further with AND.
    /// </summary>
    public async Task<IQueryable<NormalizedEvent>> GetEventsAsync(
        ApplicationDbContext db,
        int tenantId,
        int? sensorId = null,
        int? siteId = null,
        DateTime? from = null,
        DateTime? to = null,
        string[]? domains = null,
        string? search = null)
    {
        var query = db.NormalizedEvents
            .AsNoTracking()
            .Where(e => e.TenantId == tenantId);

        if (sensorId.HasValue)
            query = query.Where(e => e.SensorId == sensorId);

        if (siteId.HasValue)
            query = query.Where(e => e.SiteId == siteId);

        // Both bounds are inclusive, so from == to matches events at exactly that instant.
        if (from.HasValue)
            query = query.Where(e => e.Timestamp >= from.Value);

        if (to.HasValue)
            query = query.Where(e => e.Timestamp <= to.Value);

        // An empty array is treated like null and applies no domain filter.
        if (domains is { Length: > 0 })
            query = query.Where(e => domains.Contains(e.EventDomain));

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Lower-cases both sides so the match ignores case; a hit in any of the three columns
            // is enough.
            var term = search.ToLower();
            query = query.Where(e =>
                (e.EventType != null && e.EventType.ToLower().Contains(term)) ||
                (e.ZoneName != null && e.ZoneName.ToLower().Contains(term)) ||
                (e.RawMessage != null && e.RawMessage.ToLower().Contains(term)));
        }

        return query;
    }

    /// <summary>Grouped incident counts per person, filtered to exactly the provided IDs.</summary>
    public async Task<Dictionary<int, int>> GetIncidentCountsForPeopleAsync(IEnumerable<int> personIds)
    {
        // Only ids with at least one open incident appear as keys; absent ids mean zero. An empty
        // list yields an empty dictionary.
        await using var db = await _dbFactory.CreateDbContextAsync();
        var ids = personIds.ToList();
        return await db.Incidents
            .Where(i => i.PersonId.HasValue
                        && ids.Contains(i.PersonId.Value)
                        && i.Status == IncidentStatus.Open)
            .GroupBy(i => i.PersonId!.Value)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count);
    }

    /// <summary>Grouped incident counts per site, filtered to the provided IDs.</summary>
    public async Task<Dictionary<int, int>> GetIncidentCountsForSitesAsync(IEnumerable<int> siteIds)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var ids = siteIds.ToList();
        return await db.Incidents
            .Where(i => i.SiteId.HasValue
                        && ids.Contains(i.SiteId.Value)
                        && i.Status == IncidentStatus.Open)
            .GroupBy(i => i.SiteId!.Value)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count);
    }

    /// <summary>
    /// Returns active zone states whose panel and zone number map to this sensor, with the panel
    /// also checked against tenantId. Sorted by severity, then oldest activation first.
    /// </summary>
    public async Task<List<SensorState>> GetAlarmedZonesAsync(int tenantId, int sensorId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.SensorStates
            .AsNoTracking()
            .Where(s => s.TenantId == tenantId
                        && s.IsActive
                        && s.ZoneNumber != null
                        && db.AlarmPanelZones.Any(z =>
                            z.PanelId == s.PanelId
                            && z.ZoneNumber == s.ZoneNumber
                            && z.SensorId == sensorId
                            && z.Panel.TenantId == tenantId))
            .OrderBy(s => s.Severity)
            .ThenBy(s => s.ActiveSince)
            .ToListAsync();
    }
}
