/*
 * Counts ongoing incidents per person or per site, and lists active alarm states tied to one
 * sensor. Each method opens its own database context from the factory and disposes it when the
 * query finishes, so the methods share no state and can be called in any order.
 */
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

public partial class SensorDataService
{
    /// <summary>Grouped incident counts per person, filtered to exactly the provided IDs.</summary>
    public async Task<Dictionary<int, int>> GetIncidentCountsForPeopleAsync(IEnumerable<int> personIds)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The IDs are materialized once so `Contains` filters against a fixed list. IDs with no
        // ongoing incidents are absent from the dictionary rather than mapped to zero, and an
        // empty input yields an empty dictionary.
        var ids = personIds.ToList();
        return await db.Incidents
            .Where(i => i.PersonId.HasValue
                        && ids.Contains(i.PersonId.Value)
                        && i.Status == IncidentStatus.Ongoing)
            .GroupBy(i => i.PersonId!.Value)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count);
    }

    /// <summary>Grouped incident counts per site, filtered to the provided IDs.</summary>
    public async Task<Dictionary<int, int>> GetIncidentCountsForSitesAsync(IEnumerable<int> siteIds)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Same rule as the person query: only sites with at least one ongoing incident appear as
        // keys.
        var ids = siteIds.ToList();
        return await db.Incidents
            .Where(i => i.SiteId.HasValue
                        && ids.Contains(i.SiteId.Value)
                        && i.Status == IncidentStatus.Ongoing)
            .GroupBy(i => i.SiteId!.Value)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count);
    }

    /// <summary>
    /// Returns active zoned states for the tenant whose panel and zone number map to the given
    /// sensor, most-ordered by severity and then by oldest activation.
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
