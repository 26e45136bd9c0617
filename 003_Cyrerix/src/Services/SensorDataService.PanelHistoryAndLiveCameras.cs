/*
 * Each read opens its own database context from the factory and disposes it on return, so calls
 * share no state and need no ordering. The queries cover a tenant-checked panel state history, the
 * camera settings for the guard loop, and per-site and per-person counts of ongoing incidents.
 */
using Cyrerix.Data;
using Cyrerix.Models;
using Microsoft.EntityFrameworkCore;

namespace Cyrerix.Services;

public partial class SensorDataService
{
    /// <summary>
    /// Fetches N most-recent SensorState rows for a panel, newest first.
    /// </summary>
    public async Task<List<Cyrerix.Models.SensorState>> GetPanelStateHistoryAsync(int panelId, int tenantId, int limit = 10)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // The tenant check is a subquery, so a panel owned by another tenant gives an empty list
        // rather than an error. Equal ActiveSince values fall back to Id, which keeps the order
        // stable.
        return await db.SensorStates
            .AsNoTracking()
            .Where(s => s.PanelId == panelId
                     && db.AlarmPanels.Any(p => p.Id == panelId && p.TenantId == tenantId))
            .OrderByDescending(s => s.ActiveSince)
            .ThenByDescending(s => s.Id)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Live camera configs for the headless guard loop. Reads directly from the
    /// Sensor table.
    /// </summary>
    public async Task<List<LiveCameraConfig>> GetLiveCameraConfigsAsync()
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Sensors with an empty token are skipped. Only whether EdgeSecretHash is set is read, so
        // the hash itself is never loaded.
        var rows = await db.Sensors
            .Where(s => s.Type == SensorType.LiveCamera && s.Token != Guid.Empty)
            .Select(s => new
            {
                s.Id,
                s.Token,
                s.RtspUrl,
                s.SnapshotIntervalSeconds,
                s.SnapshotArchiveIntervalSeconds,
                HasEdgeSecret = s.EdgeSecretHash != null
            })
            .ToListAsync();

        // A missing RtspUrl becomes an empty string.
        return rows
            .Select(r => new LiveCameraConfig(r.Token, r.RtspUrl ?? "", r.Id, r.SnapshotIntervalSeconds, r.SnapshotArchiveIntervalSeconds, r.HasEdgeSecret))
            .ToList();
    }

    /// <summary>
    /// Counts open incidents for a tenant grouped by (siteId, personId).
    /// </summary>
    public async Task<OngoingIncidentBreakdown> GetOngoingIncidentBreakdownAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Incidents with neither a site nor a person are left out, but one key part may be null.
        // For example, two ongoing incidents at site 5 with no person give one row (5, null, 2).
        var rows = await db.Incidents
            .AsNoTracking()
            .Where(i => i.TenantId == tenantId
                     && i.Status == IncidentStatus.Ongoing
                     && (i.SiteId != null || i.PersonId != null))
            .GroupBy(i => new { i.SiteId, i.PersonId })
            .Select(g => new
            {
                g.Key.SiteId,
                g.Key.PersonId,
                Count = g.Count()
            })
            .ToListAsync();

        return OngoingIncidentBreakdown.From(rows.Select(r => (r.SiteId, r.PersonId, r.Count)));
    }
}
