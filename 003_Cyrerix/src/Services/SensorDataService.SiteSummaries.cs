/*
 * Reads a tenant's site data without change tracking, and each method opens and disposes its own
 * context from the factory. One method returns a single site with selected columns, or null when
 * no site of that tenant has the id. The other loads the tenant's sites and a grouped sensor query
 * keyed by site and status, then folds those counts into one summary per site in memory.
 */
using Microsoft.EntityFrameworkCore;
using Cyrerix.Models;

namespace Cyrerix.Services;
public partial class SensorDataService
{
    public async Task<Site?> GetSiteByIdAsync(int siteId, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var row = await db.Sites.AsNoTracking()
            .Where(x => x.Id == siteId && x.TenantId == tenantId)
            .Select(x => new { x.Id, x.Name, x.TenantId, x.Latitude, x.Longitude })
            .FirstOrDefaultAsync();
        // Only the projected columns are copied; other Site properties keep their defaults.
        return row is null ? null : new Site { Id = row.Id, Name = row.Name, TenantId = row.TenantId, Latitude = row.Latitude, Longitude = row.Longitude };
    }

    public async Task<List<SiteSummary>> GetSiteSummariesAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var sites = await db.Sites.AsNoTracking()
            .Where(s => s.TenantId == tenantId)
            .Select(s => new { s.Id, s.Name, s.Description })
            .ToListAsync();
        // With no sites there is nothing to summarise, so the sensor query is skipped.
        if (sites.Count == 0) return [];

        // Grouping in the database returns one row per site and status pair, with its count and
        // latest LastSeen, instead of every sensor.
        var grouped = await db.Sensors.AsNoTracking()
            .Where(s => s.SiteId != null && s.Site!.TenantId == tenantId)
            .GroupBy(s => new { s.SiteId, s.Status })
            .Select(g => new { g.Key.SiteId, g.Key.Status, Count = g.Count(), LastSeen = g.Max(x => x.LastSeen) })
            .ToListAsync();

        var bySite = grouped.GroupBy(r => r.SiteId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        return sites.Select(s =>
        {
            bySite.TryGetValue(s.Id, out var rows);
            // A site with no sensors gets an empty list, so its counts are zero.
            rows ??= [];
            // Counted as the status pills count: online, warning or offline, and any other status.
            var total = rows.Sum(r => r.Count);
            var online = rows.Where(r => r.Status == SensorStatus.Online).Sum(r => r.Count);
            var problem = rows.Where(r => r.Status is SensorStatus.Warning or SensorStatus.Offline).Sum(r => r.Count);
            // The nullable cast makes Max return null on an empty list instead of throwing.
            var lastSeen = rows.Select(r => (DateTime?)r.LastSeen).Max();
            // Example: Online 3, Offline 1 and another status 2 give total 6, online 3, problem 1
            // and unknown 2.
            return new SiteSummary
            {
                Id = s.Id, Name = s.Name, Description = s.Description, SensorCount = total, OnlineSensors = online,
                ProblemSensors = problem, UnknownSensors = total - online - problem, LastSeen = lastSeen
            };
        }).ToList();
    }
}
