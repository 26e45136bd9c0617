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

    // v1.5.2: all per-site grid counts in grouped queries (was 3 per site, each
    // with its own full IsActive/24h scan); the device counts are tenant-scoped.
    public async Task<List<SiteSummary>> GetSiteSummariesAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        // device definitions + their latest probe readings (tenant-scoped)
        var devDefs = await db.IpDevices
            .Where(d => d.Site!.TenantId == tenantId)
            .Select(d => new { d.Id, d.SiteId })
            .ToListAsync();

        var latestProbe = await db.IpProbeResults
            .Where(p => db.IpDevices.Any(d => d.Id == p.IpDeviceId && d.Site!.TenantId == tenantId)
                && db.IpProbeResults.Where(x => x.IpDeviceId == p.IpDeviceId)
                       .Max(x => (DateTime?)x.CheckedAt) == p.CheckedAt)
            .Select(p => new { p.IpDeviceId, p.IsUp })
            .ToListAsync();

        var downByDevice = latestProbe.ToDictionary(p => p.IpDeviceId, p => !p.IsUp);

        var devicesBySite = devDefs.GroupBy(d => d.SiteId)
            .ToDictionary(g => g.Key, g => g.Select(d => d.Id).ToList());

        var alarmIdsBySite = await db.Sensors
            .Where(s => s.SiteId != null && s.Type == SensorType.Alarm && s.Site!.TenantId == tenantId)
            .GroupBy(s => s.SiteId!.Value)
            .Select(g => new { SiteId = g.Key, Ids = g.Select(s => s.Id).ToList() })
            .ToDictionaryAsync(x => x.SiteId, x => x.Ids);

        // every IDS zone activation that counts against a site, tenant-wide
        // (load-risk: if this list ever gets large, switch to a query-level join)
        var activeZones = await db.SensorStates
            .Where(s => s.TenantId == tenantId && s.IsActive && s.SiteId != null
                        && s.Partition > 0 && s.ZoneNumber > 0)
            .Select(s => new { s.SiteId, s.Partition, s.ZoneNumber })
            .ToListAsync();

        var sites = await GetUserSitesSlimAsync(tenantId);

        var summaries = new List<SiteSummary>(sites.Count);

        foreach (var site in sites)
        {
            var alarmIds = alarmIdsBySite.GetValueOrDefault(site.Id) ?? new();
            var siteDeviceIds = devicesBySite.GetValueOrDefault(site.Id) ?? new();

            bool activeIds = false, brokenIds = false;
            foreach (var z in activeZones.Where(z => z.SiteId == site.Id))
            {
                if (z.Partition == 0) { activeIds = !alarmIds.Contains(z.ZoneNumber); continue; }
                if (alarmIds.Contains(z.Partition) && z.ZoneNumber >= 200)
                    brokenIds = true;
            }

            var openIds = activeIds || brokenIds;

            var missingProbe = siteDeviceIds.Any(id => !downByDevice.ContainsKey(id));
            var anyDown = siteDeviceIds.Any(id => downByDevice.GetValueOrDefault(id));

            var grid = new SiteGrid(
                AlarmIdsDefined: alarmIds.Count,
                AlarmIdsAllArmed: alarmIds.Count > 0 && !openIds,
                TotalIpDevices: siteDeviceIds.Count,
                IpDevicesUp: siteDeviceIds.Count(id => downByDevice.GetValueOrDefault(id) == false),
                IpDevicesDown: siteDeviceIds.Count(id => downByDevice.GetValueOrDefault(id))
            );

            summaries.Add(new SiteSummary(
                site.Id, site.Name, missingProbe && !anyDown, grid, site.Sensors != null ? site.Sensors.ToList() : new List<Sensor>())
                );
        }
        return summaries;
    }

    // One site row (still tenant-checked) for the single-site UI page.
    public async Task<Site?> GetSiteRowAsync(int id, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Sites.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == id && s.TenantId == tenantId);
    }

    // ── Incidents en curso (all-time, still unresolved) ───────────────────────

    // Counts by severity: open SITE incidents, PERSON incidents (independent of
    // resolution status), abandoned ones and fire incidents (v1.5.7).
    public async Task<OngoingIncidentBreakdown> GetOngoingIncidentBreakdownAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var incidents = db.Incidents.AsNoTracking().Where(i => i.TenantId == tenantId);

        async Task<(int Critical, int Warning)> Counts(Expression<Func<Incident, bool>> pred)
        {
            var sevs = await incidents.Where(pred).Select(i => i.Severity).ToListAsync();
            return (sevs.Count(s => s == EventSeverity.Critical),
                    sevs.Count(s => s == EventSeverity.Warning));
        }

        var (pCrit, pWarn) = await Counts(i => i.Status == IncidentStatus.Open && i.SiteId != null);
        var (erCrit, erWarn) = await Counts(i => i.PersonId != null);
        var (abCrit, abWarn) = await Counts(i => i.FlagAbandoned && (i.SiteId != null || i.PersonId != null));

        var fireList = await incidents
            .Where(i => (i.Status == IncidentStatus.Open
                         || (i.FlagAbandoned && (i.SiteId != null || i.PersonId != null)))
                        && (i.MetricType == IncidentMetricType.Fire
                            || (i.Description != null && i.Description.Contains("FUEGO"))))
            .Select(i => i.Severity)
            .ToListAsync();
        var fireCrit = fireList.Count(s => s == EventSeverity.Critical);
        var fireWarn = fireList.Count(s => s == EventSeverity.Warning);

        return new OngoingIncidentBreakdown(
            pCrit, pWarn, erCrit, erWarn, abCrit, abWarn, fireCrit, fireWarn);
    }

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

    // ── Incident detail (v1.5.8) ─────────────────────────────────────────────

    // One tenant-scoped incident with its site/person/sensor. Null when the id
    // doesn't belong to the tenant.
    public async Task<IncidentDetailModel?> GetIncidentAsync(int id, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        var i = await db.Incidents.AsNoTracking()
            .Where(x => x.Id == id && x.TenantId == tenantId)
            .Include(x => x.Site)
            .Include(x => x.Person)
            .Include(x => x.Sensor)
                .ThenInclude(s => s!.Partner)
            .FirstOrDefaultAsync();
        if (i is null) return null;

        return new IncidentDetailModel(
            Id: i.Id,
            TriggeredAt: i.TriggeredAt,
            Status: i.Status,
            FlagAbandoned: i.FlagAbandoned,
            Severity: i.Severity,
            MetricType: i.MetricType,
            MetricValue: i.MetricValue,
            Threshold: i.Threshold,
            Description: i.Description,
            SiteId: i.SiteId,
            SiteName: i.Site?.Name,
            PersonId: i.PersonId,
            PersonName: i.Person?.Name,
            SensorId: i.SensorId,
            SensorName: i.Sensor?.Name,
            PanelId: i.SensorId,
            PanelName: i.Sensor?.Name,
            PanelPartnerName: i.Sensor?.Partner?.Name);
    }

    // The incident's NormalizedEvent timeline — the rows the automatic
    // pipeline attributed to it (oldest first, capped).
    public async Task<List<NormalizedEvent>> GetIncidentTimelineAsync(
        int incidentId, int tenantId, int limit = 500)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.NormalizedEvents.AsNoTracking()
            .Where(e => e.IncidentId == incidentId && e.TenantId == tenantId)
            .OrderBy(e => e.EventTime).ThenBy(e => e.Id)
            .Take(limit)
            .ToListAsync();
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

    // ── Person ER pulse (v1.5.9) ─────────────────────────────────────────────

    // The pulse icon's data: the person's panel, its readings since 00:00 UTC
    // today in half-hour slots, and when the panel was last seen.
    public async Task<PersonPulseSensor> GetPersonPulseSensorAsync(int personId, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        var panel = await db.AlarmPanels.AsNoTracking()
            .Where(a => a.PersonId == personId && a.TenantId == tenantId)
            .OrderBy(a => a.Id).FirstOrDefaultAsync();
        if (panel is null)
            return new PersonPulseSensor(0, 0, false, new int[48], DateTime.MinValue);

        // v1.7.1: half-hour load per person + time since the sensor was last seen
        var today = DateTime.UtcNow.Date;
        var readings = await db.SensorReadings.AsNoTracking()
            .Where(r => r.SensorId == panel.Id && r.ReceivedAt >= today)
            .Select(r => new { r.ReceivedAt, r.Value })
            .ToListAsync();

        var slots = new int[48];
        foreach (var r in readings)
        {
            var slot = r.ReceivedAt.Hour * 2 + (r.ReceivedAt.Minute >= 30 ? 1 : 0);
            slots[slot] += (int)Math.Round(r.Value);  // per-person ValuePersons
        }

        return new PersonPulseSensor(
            panel.Id, (int)Math.Round(panel.CurrentValue), panel.Online, slots, panel.LastSeen);
    }

    // Latest readings of one sensor, paginated server-side. In a tuple: the
    // rows and their absolute row numbers.
    public async Task<(List<SensorReading> Rows, Dictionary<int, int> RowNos)> GetSensorReadingsPageAsync(
        int sensorId, int page = 1, int pageSize = 50)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 500);

        var rows = await db.SensorReadings.AsNoTracking()
            .Where(r => r.SensorId == sensorId)
            .OrderByDescending(r => r.ReceivedAt).ThenByDescending(r => r.Id)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .ToListAsync();

        var no = (page - 1) * pageSize + 1;
        var rowNos = rows.Select(r => new { r.Id, No = no++ })
                         .ToDictionary(x => x.Id, x => x.No);

        return (rows, rowNos);
    }

    // The event's metrics + its LITERAL source line (NormalizedEvents.Description
    // is stored verbatim by the bridge — SIA prefix/postfix, ADM-CID,
    // Honeywell panel + event description, Hikvision ISAPI descriptor).
    public async Task<EventStats?> GetSensorEventStatsAsync(int sensorId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        var total = await db.SensorReadings.AsNoTracking().CountAsync(r => r.SensorId == sensorId);

        var values = await db.SensorReadings.AsNoTracking()
            .Where(r => r.SensorId == sensorId)
            .Select(r => r.Value)
            .ToListAsync();

        var latest = await db.NormalizedEvents.AsNoTracking()
            .Where(e => e.SensorId == sensorId)
            .OrderByDescending(e => e.EventTime).ThenByDescending(e => e.Id)
            .Select(e => new { e.Description, e.Value })
            .FirstOrDefaultAsync();

        return new EventStats(
            total,
            values.Count == 0 ? 0 : values.Min(),
            values.Count == 0 ? 0 : values.Max(),
            values.Count == 0 ? 0 : values.Average(),
            latest?.Description,
            latest?.Value);
    }

    // v1.5.2: total / last-24h / last-7d reading counts for one sensor —
    // 3 queries instead of 3×N.
    public async Task<(int Total, int Last24h, int Last7d)> GetSensorReadingCountsAsync(int sensorId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        var rows = db.SensorReadings.AsNoTracking().Where(r => r.SensorId == sensorId);
        var since24 = DateTime.UtcNow.AddDays(-1);
        var since7 = DateTime.UtcNow.AddDays(-7);
        var total = await rows.CountAsync();
        var last24 = await rows.CountAsync(r => r.ReceivedAt >= since24);
        var last7 = await rows.CountAsync(r => r.ReceivedAt >= since7);
        return (total, last24, last7);
    }

    // ── External-service proxies (v1.5.3) ─────────────────────────────────────

    // v1.5.3b: the blob's metadata row (name/size) for a read-only image URL.
    public Task<CameraImageInfo?> GetCameraImageInfoAsync(int imageId)
        => Task.Run(() => _blobs.GetMetaById(imageId));

    // ── External-service panel detail (v1.5.3c) ───────────────────────────────

    /// <summary>
    /// Full alarm-panel detail: the panel, its live STATE ROWS (one per
    /// partition / system object), the person and operator board rows, and
    /// the most recent events.
    /// </summary>
    public async Task<AlarmPanelDetailModel?> GetAlarmPanelDetailAsync(int id, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        // ownership: the panel is its sensor, owned directly, via its site or via a sensor group
        var connector = await db.Sensors.AsNoTracking().AnyAsync(s => s.Id == id && (s.Site!.TenantId == tenantId || db.SensorGroups.Any(g => g.TenantId == tenantId && g.SensorId == s.Id)));
        if (!connector) return null;

        var externalId = await db.AlarmPanels.AsNoTracking()
            .Where(p => p.Id == id).Select(p => p.Partner.Name).FirstOrDefaultAsync();
        if (externalId == null) return null;

        var panel = await db.AlarmPanels.AsNoTracking()
            .Where(p => p.Id == id).FirstOrDefaultAsync();

        var states = await db.SensorStates.AsNoTracking()
            .Where(s => s.PanelId == id && s.IsActive)
            // partition 0 = internal IDS zones; person ledger / operator board
            // records are shown in their own state sections below
            .Where(s => s.Partition != 0 && s.Partition != Cyrerix.Services.HoneywellBridgeService.PersonLedgerPartition
                        && s.Partition != Cyrerix.Services.HoneywellBridgeService.OperatorBoardPartition)
            .OrderBy(s => s.Partition).ThenBy(s => s.ZoneNumber)
            .Select(s => new DevConnector.Honeywell.SlotState(
                s.Partition, s.ZoneNumber, s.AlarmCode, s.Domain, s.EventType))
            .ToListAsync();

        // PERSON state rows (partition = person ledger, zone = person_id)
        List<DevConnector.Honeywell.SlotState>? personStates = null;
        var personIds = await db.Partners
            .Where(p => p.ParentTenantId == tenantId && p.IsActive && p.PartnerType == "both")
            .OrderBy(p => p.Name)
            .Select(p => p.Id)
            .ToListAsync();

        List<DevConnector.Honeywell.SlotState>? operatorStates = null;

        // ALWAYS build a personStates entry per tenant person;
        // people without a state row are treated as EMPTY (zone = person_id, no state.)

        var states_all = await db
            .SensorStates.AsNoTracking()
            .Where(s => s.PanelId == id && s.IsActive)
            .OrderBy(s => s.ZoneNumber)
            .ToListAsync();

        personStates = personIds.Select((id, i) =>
        {
            var r = states_all.FirstOrDefault(r => r.ZoneNumber == id && r.Partition == Cyrerix.Services.HoneywellBridgeService.PersonLedgerPartition);
            return new DevConnector.Honeywell.SlotState
            (
                Partition: Cyrerix.Services.HoneywellBridgeService.PersonLedgerPartition,
                Zone: id,
                Code: r?.AlarmCode,
                Domain: r?.Domain,
                EventType: r?.EventType
            );
        }).ToList();

        // ALWAYS build an operatorStates entry per tenant person;
        // people without a state row are treated as EMPTY (zone = position, no state.)
        operatorStates = personIds.Select((id, i) =>
        {
            var r = states_all.FirstOrDefault(r => r.ZoneNumber == (i + 1) && r.Partition == Cyrerix.Services.HoneywellBridgeService.OperatorBoardPartition);
            return new DevConnector.Honeywell.SlotState
            (
                Partition: Cyrerix.Services.HoneywellBridgeService.OperatorBoardPartition,
                Zone: i + 1,
                Code: r?.AlarmCode,
                Domain: r?.Domain,
                EventType: r?.EventType
            );
        }).ToList();

        var events = await db.NormalizedEvents.AsNoTracking()
            .Where(e => e.SensorId == id)
            .OrderByDescending(e => e.EventTime)
            .Take(100)
            .ToListAsync();

        return new AlarmPanelDetailModel(
            externalId, tenantId, id, panel, states, personStates!, operatorStates, events);
    }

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
