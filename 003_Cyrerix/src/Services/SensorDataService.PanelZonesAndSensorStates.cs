using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

public partial class SensorDataService
{
    public async Task MarkAlarmPanelSeenAsync(int panelId, DateTime seenAtUtc)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        await db.AlarmPanels
            .Where(p => p.Id == panelId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(p => p.LastSeen, seenAtUtc)
                .SetProperty(p => p.Status, SensorStatus.Online));
    }

    public async Task DeleteAlarmPanelAsync(int panelId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var p = await db.AlarmPanels.FindAsync(panelId);
        if (p != null)
        {
            db.AlarmPanels.Remove(p);
            await db.SaveChangesAsync();
        }
    }

    // ── Panel circuits (v1.5.0: AlarmPanelZone rows map to port entities) ──

    public async Task<List<AlarmPanelZone>> GetPanelZonesAsync(int panelId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.AlarmPanelZones.Where(z => z.PanelId == panelId)
            .Include(z => z.Sensor)
            .OrderBy(z => z.ZoneNumber).ToListAsync();
    }

    public async Task UpsertPanelZoneAsync(AlarmPanelZone zone, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        // v1.3.5: a zone may only belong to a panel of THIS tenant.
        var panelOk = await db.AlarmPanels.AnyAsync(p => p.Id == zone.PanelId && p.TenantId == tenantId);
        if (!panelOk) throw new UnauthorizedAccessException("The panel does not belong to your organisation.");

        // v1.4.0: a linked sensor must also belong to this tenant
        if (zone.SensorId is int sid && !await db.Sensors.AnyAsync(s => s.Id == sid && s.Site!.TenantId == tenantId))
        {
            _log.LogWarning("Refused to link zone {Zone} of panel {PanelId} to sensor {SensorId}: sensor not in tenant {TenantId}",
                zone.ZoneNumber, zone.PanelId, sid, tenantId);
            throw new UnauthorizedAccessException("The linked sensor does not belong to your organisation.");
        }

        var existing = await db.AlarmPanelZones
            .FirstOrDefaultAsync(z => z.PanelId == zone.PanelId && z.ZoneNumber == zone.ZoneNumber);

        if (existing == null)
        {
            db.AlarmPanelZones.Add(zone);
        }
        else
        {
            existing.ZoneName = zone.ZoneName;
            existing.SensorId = zone.SensorId;
            db.AlarmPanelZones.Update(existing);
        }
        await db.SaveChangesAsync();
    }

    public async Task DeletePanelZoneAsync(int zoneId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var z = await db.AlarmPanelZones.FindAsync(zoneId);
        if (z != null)
        {
            db.AlarmPanelZones.Remove(z);
            await db.SaveChangesAsync();
        }
    }

    // ── Sensor state (v1.5.0: latched signal state for ALL sensors) ───────────

    /// Returns internal IDS partition + zone activations.
    public async Task<List<SensorState>> GetActiveSensorStatesAsync(int tenantId, int? siteId = null)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var query = db.SensorStates.Where(s => s.TenantId == tenantId && s.IsActive);
        if (siteId != null) query = query.Where(s => s.SiteId == siteId);
        return await query
            .Include(s => s.Panel)
            .OrderBy(s => s.Severity).ThenBy(s => s.ActiveSince)
            .ToListAsync();
    }

    /// Returns the last N sensor state rows for a panel (active + restored). Newest first.
    public async Task<List<SensorState>> GetSensorStateHistoryAsync(int panelId, int limit = 50)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.SensorStates
            .Where(s => s.PanelId == panelId)
            .OrderByDescending(s => s.ActiveSince)
            .Take(limit)
            .ToListAsync();
    }

    public async Task UpsertSensorStateAsync(SensorState state)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        var existing = await db.SensorStates
            .FirstOrDefaultAsync(s => s.PanelId == state.PanelId
                && s.Partition == state.Partition
                && s.ZoneNumber == state.ZoneNumber);

        if (existing == null)
        {
            db.SensorStates.Add(state);
        }
        else
        {
            if (state.IsActive)
            {
                // New or re-fired activation — update to current header.
                existing.Protocol = state.Protocol;
                existing.AlarmCode = state.AlarmCode;
                existing.Domain = state.Domain;
                existing.EventType = state.EventType;
                existing.Severity = state.Severity;
                existing.IsActive = true;
                existing.ActiveSince = state.ActiveSince;
                existing.RestoredAt = null;
                existing.AlarmNormalizedEventId = state.AlarmNormalizedEventId;
                existing.RestoreNormalizedEventId = null;
                db.SensorStates.Update(existing);
            }
            else
            {
                // Restoral — mark inactive.
                existing.IsActive = false;
                existing.RestoredAt = state.RestoredAt ?? DateTime.UtcNow;
                existing.RestoreNormalizedEventId = state.RestoreNormalizedEventId;
                db.SensorStates.Update(existing);
            }
        }
        await db.SaveChangesAsync();
    }

    // ── Alarm sites (v1.5.0) ──────────────────────────────────────────────────

    // Lightweight: id/name/description + every sensor (core columns only — the
    // Devices page needs the sensor but not its telemetry collections, which
    // GetSitesAsync pulls in and which are by far the heaviest part of it).
    public async Task<List<Site>> GetUserSitesSlimAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var sites = await db.Sites.AsNoTracking()
            .Where(s => s.TenantId == tenantId)
            .Select(s => new Site { Id = s.Id, Name = s.Name, Description = s.Description, TenantId = s.TenantId })
            .ToListAsync();
        if (sites.Count == 0) return sites;

        // ONE query for every site's sensors (was one query PER site — 1+N)
        var allSensors = await db.Sensors.AsNoTracking()
            .Where(s => s.SiteId != null && s.Site!.TenantId == tenantId)
            .Select(s => new Sensor
            {
                Id = s.Id,
                SiteId = s.SiteId,
                Name = s.Name,
                Type = s.Type,
                Status = s.Status,
                CurrentValue = s.CurrentValue,
                Unit = s.Unit,
                LastSeen = s.LastSeen,
            })
            .ToListAsync();

        var byId = allSensors
            .GroupBy(s => s.SiteId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(s => s.Id).ToList());

        foreach (var site in sites)
            site.Sensors = byId.TryGetValue(site.Id, out var list) ? list : new();

        return sites;
    }

    // One site row (still tenant-checked) for the single-site UI page.
    public async Task<Site?> GetSiteRowAsync(int id, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Sites.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == id && s.TenantId == tenantId);
    }

    // ── Incidents en curso (all-time, still unresolved) ───────────────────────

    // The most recent time ANY incident was triggered for the tenant — site or
    // person line, ONGOING OR RESOLVED (a later resolution doesn't move this).
    // Null when the tenant has never had an incident.
    public async Task<DateTime?> GetLastIncidentAtAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Incidents.AsNoTracking()
            .Where(i => i.TenantId == tenantId && (i.SiteId != null || i.PersonId != null))
            .OrderByDescending(i => i.TriggeredAt)
            .Select(i => (DateTime?)i.TriggeredAt)
            .FirstOrDefaultAsync();
    }

    // Dashboard's full incident picture in ONE composite: the ongoing breakdown
    // plus, when nothing is ongoing, the time a new one was last opened (so the
    // page can show "X ago" — or the empty state if there never was one).
    public async Task<DashboardIncidents> GetDashboardIncidentsAsync(int tenantId, int recentCount = 5)
    {
        var breakdown = await GetOngoingIncidentBreakdownAsync(tenantId);
        if (breakdown.Total > 0)
            return new DashboardIncidents(
                breakdown,
                await GetRecentActiveIncidentsAsync(tenantId, recentCount),
                null);
        return new DashboardIncidents(
            breakdown, new List<IncidentListEntry>(), await GetLastIncidentAtAsync(tenantId));
    }

    // The incident's operator notes (oldest first) — v1.8.16.
    public async Task<List<IncidentNote>> GetIncidentNotesAsync(int incidentId, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // tenant-scoped through its incident
        var ok = await db.Incidents.AnyAsync(i => i.Id == incidentId && i.TenantId == tenantId);
        if (!ok) return new List<IncidentNote>();
        return await db.IncidentNotes.AsNoTracking()
            .Where(n => n.IncidentId == incidentId)
            .OrderBy(n => n.CreatedAt).ThenBy(n => n.Id)
            .ToListAsync();
    }

    // ── External-service proxies (v1.5.3) ─────────────────────────────────────

    // v1.5.3b: the blob's metadata row (name/size) for a read-only image URL.
    public Task<CameraImageInfo?> GetCameraImageInfoAsync(int imageId)
        => Task.Run(() => _blobs.GetMetaById(imageId));

    // Active states for ONE panel, ordered by severity, then by activation time.
    public async Task<List<SensorState>> GetActivePanelStatesAsync(int panelId, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        // v1.8.x: without AsNoTracking these rows were tracked;
        // a later `states[i] = roster placeholder` set modified-state and
        // EF wrote EVERY sensor state back at the next SaveChanges.
        return await db.SensorStates.AsNoTracking()
            .Where(s => s.PanelId == panelId && s.TenantId == tenantId && s.IsActive)
            .OrderBy(s => s.Severity).ThenBy(s => s.ActiveSince).ThenBy(s => s.Id)
            .ToListAsync();
    }
}
