using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

// =============================================================================
// SensorDataService — ingestion, queries, aggregates
// -----------------------------------------------------------------------------
// Tenants: every read or write is scoped to a tenant id.
// =============================================================================

public partial class SensorDataService
{
    // ---------------------------------------------------------------
    //  Records
    // ---------------------------------------------------------------
    public record PersonPulseSensor(int Id, Guid Token);

    // ---------------------------------------------------------------
    //  Alarm panel zone wiring
    // ---------------------------------------------------------------

    /// <summary>One monitored zone of an alarm panel and the sensor relay linked to it.</summary>
    public partial record AlarmPanelZoneRow(int ZoneNumber, string? ZoneName, int? SensorId, string? SensorName);

    /// <summary>
    /// Replaces the zone rows for one panel, preserving identity for rows that
    /// are edited in place. An incoming row is matched to an existing one by
    /// its Id when it carries one, otherwise by its zone number; a matched
    /// row may take a new zone number.
    ///
    /// Every referenced SensorId must belong to the tenant; a single foreign
    /// sensor refuses the whole batch. Zones listed in
    /// <paramref name="removedZoneIds"/> that no incoming row matched are
    /// deleted. An empty roster with no removals writes nothing.
    /// </summary>
    public async Task UpsertPanelZonesAsync(int panelId, IReadOnlyList<AlarmPanelZone> zones, int tenantId, IReadOnlyCollection<int>? removedZoneIds = null)
    {
        // Removals alone still run, so an empty roster with removed ids can delete every listed
        // zone.
        if (zones.Count == 0 && (removedZoneIds is null || removedZoneIds.Count == 0)) return; // nothing to write and nothing to drop

        await using var db = await _dbFactory.CreateDbContextAsync();

        // Panel must belong to the tenant before anything else is checked.
        var panelOwned = await db.AlarmPanels.AnyAsync(p => p.Id == panelId && p.TenantId == tenantId);
        // Checking the panel first means a foreign panel is refused before its zones or sensors
        // are looked at.
        if (!panelOwned)
            throw new UnauthorizedAccessException("The panel does not belong to your organisation.");

        // Several zones can reference the same sensor, so check the distinct
        // set in one round-trip for the whole batch instead of one per row.
        var sensorIds = zones
            .Where(z => z.SensorId is not null)
            .Select(z => z.SensorId!.Value)
            .Distinct()
            .ToList();

        // With no linked sensors the ownership query is skipped entirely.
        if (sensorIds.Count > 0)
        {
            var owned = await db.Sensors
                .Where(s => sensorIds.Contains(s.Id) && s.Site.TenantId == tenantId)
                .Select(s => s.Id)
                .ToListAsync();
            // Ids that are missing or sit under another tenant's site both count as foreign, and
            // nothing is written because the check runs before any change is tracked.
            var foreignIds = sensorIds.Except(owned).ToList();
            if (foreignIds.Count > 0)
            {
                // Log enough to find this in the server logs.
                var badRow = zones.First(z => z.SensorId is int v && foreignIds.Contains(v));
                _log.LogWarning(
                    "Refused to link zone {Zone} of panel {PanelId} to sensor {SensorId}: sensor not in tenant {TenantId}",
                    badRow.ZoneNumber, panelId, foreignIds[0], tenantId);
                throw new UnauthorizedAccessException("The linked sensor does not belong to your organisation.");
            }
        }

        var existing      = await db.AlarmPanelZones.Where(z => z.PanelId == panelId).ToListAsync();
        var existingById  = existing.ToDictionary(z => z.Id);
        // Both lookups assume zone Ids and zone numbers are each unique within one panel.
        var existingByNum = existing.ToDictionary(z => z.ZoneNumber);
        // (incoming, persisted) pairs in incoming order.
        var written = new List<(AlarmPanelZone incoming, AlarmPanelZone row)>(zones.Count);

        foreach (var v in zones)
        {
            // An Id that is zero, negative or not found on this panel falls back to matching by
            // zone number, so a stale Id cannot reach another panel's zone.
            AlarmPanelZone? row = v.Id > 0 && existingById.TryGetValue(v.Id, out var byId)   ? byId
                                : existingByNum.TryGetValue(v.ZoneNumber, out var byNum)      ? byNum
                                : null;

            if (row is null)
            {
                row = new AlarmPanelZone { PanelId = panelId, ZoneNumber = v.ZoneNumber };
                db.AlarmPanelZones.Add(row);
                // Recording the new row under its number lets a later incoming row with the same
                // zone number update this row instead of adding a second one.
                existingByNum[row.ZoneNumber] = row; // reserve the number for later incoming rows
            }
            else if (row.ZoneNumber != v.ZoneNumber)
            {
                // The old number is released so a later incoming row carrying it starts a new zone
                // rather than grabbing this moved row.
                existingByNum.Remove(row.ZoneNumber);
                row.ZoneNumber = v.ZoneNumber;
                existingByNum[row.ZoneNumber] = row;
            }

            row.ZoneName = v.ZoneName;
            row.SensorId = v.SensorId;

            written.Add((v, row));
        }

        // Zones the operator removed from the roster delete outright, unless
        // an incoming row was matched to them above.
        if (removedZoneIds is not null && removedZoneIds.Count > 0)
        {
            // A zone both listed for removal and matched by an incoming row is kept, because the
            // edit wins over the removal.
            var kept = written.Select(w => w.row).ToHashSet();
            foreach (var row in existing.Where(z => removedZoneIds.Contains(z.Id) && !kept.Contains(z)))
                db.AlarmPanelZones.Remove(row);
        }

        // New rows only receive their generated Id here, so copying Ids back has to wait until
        // after the save.
        await db.SaveChangesAsync();

        // Bring freshly-created rows' surrogate keys back onto DTOs so
        // the caller can re-query without a round-trip (edit-after-save
        // would otherwise have to re-look-up by PanelId+ZoneNumber).
        foreach (var (incoming, row) in written)
            incoming.Id = row.Id;
    }

    // ---------------------------------------------------------------
    //  Reports
    // ---------------------------------------------------------------
    public async Task<UsageStats> GetUsageStatsAsync(int tenantId)
    {
        var today = DateTime.UtcNow.Date;
        // Twenty-nine days back plus today gives thirty daily buckets; on the 30th of a month the
        // window starts on the 1st.
        var from  = today.AddDays(-29);
        // Three independent queries – run them concurrently.
        var counts      = OnWorkerAsync(async db => (
            Sites:   await db.Sites.CountAsync(s => s.TenantId == tenantId),
            Sensors: await db.Sensors.CountAsync(s => s.Site.TenantId == tenantId),
            Persons: await db.Persons.CountAsync(p => p.TenantId == tenantId),
            Pulse:   await db.Persons.CountAsync(p => p.TenantId == tenantId && p.PulseEnabled)));
        // Timestamps are compared and bucketed as text, so the first ten characters must be a
        // yyyy-MM-dd date for the day grouping to work.
        var sensorDays   = OnWorkerAsync(db => db.Database.SqlQueryRaw<DayCountRow>(
            @"SELECT SUBSTR(r.Timestamp, 1, 10) AS Day, COUNT(*) AS Count
FROM SensorReadings r
WHERE r.Timestamp >= {1}
  AND r.SensorId IN (SELECT s.Id FROM Sensors s JOIN Sites si ON si.Id = s.SiteId WHERE si.TenantId = {0})
GROUP BY SUBSTR(r.Timestamp, 1, 10)", tenantId, from).ToListAsync());
        var personDays   = OnWorkerAsync(db => db.Database.SqlQueryRaw<DayCountRow>(
            @"SELECT SUBSTR(e.Timestamp, 1, 10) AS Day, COUNT(*) AS Count
FROM PersonEvents e
WHERE e.Timestamp >= {1}
  AND e.PersonId IN (SELECT p.Id FROM Persons p WHERE p.TenantId = {0})
GROUP BY SUBSTR(e.Timestamp, 1, 10)", tenantId, from).ToListAsync());

        // Each query runs through OnWorkerAsync with its own context argument, so the three can
        // run at once.
        await Task.WhenAll(counts, sensorDays, personDays);
        var (siteCount, sensorCount, personCount, pulseCount) = counts.Result;
        var sensorDayRows = sensorDays.Result;
        var personDayRows = personDays.Result;

        // Merge the two date-bucketed sets on the client (small result set, ≤60 rows).
        var combined = new Dictionary<DateTime, int>();
        foreach (var row in sensorDayRows.Concat(personDayRows))
        {
            // A Day value that is not yyyy-MM-dd is skipped, so its events fall out of the totals.
            if (DateTime.TryParseExact(row.Day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                combined[d] = combined.GetValueOrDefault(d) + row.Count;
        }

        // Every day in the window appears even with no events, counted as zero, in oldest-first
        // order.
        var eventsPerDay = Enumerable.Range(0, 30)
            .Select(i => today.AddDays(-29 + i))
            .Select(d => (d, combined.GetValueOrDefault(d)))
            .ToList();

        return new UsageStats(siteCount, sensorCount, personCount, pulseCount, eventsPerDay);
    }

    private static readonly Regex AccountCodePattern = new("^[0-9A-F]{1,16}$", RegexOptions.Compiled);

    public record UsageStats(
        int SiteCount, int SensorCount, int PersonCount, int PulseActivations,
        List<(DateTime Day, int Count)> EventsPerDay);

    private sealed record HourCountRow(string Hour, int Count);
}
