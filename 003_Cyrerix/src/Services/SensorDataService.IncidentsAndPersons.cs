/*
 * Reads and updates incidents, persons and person-linked sensor data, with all database work done
 * through short-lived contexts created per call from _dbFactory, so no tracked state is shared
 * between calls. Most incident edits run as set-based ExecuteUpdateAsync statements scoped by
 * tenant, site or person. Confidence escalation and person changes instead load or attach entities
 * and save them. Token lookups try a linked PulseTracker sensor before the person's own token and
 * record the token's tenant in _tokenCache. Person reading queries first resolve the person's
 * PulseTracker sensor, then reuse the sensor-level paging and counting helpers.
 */
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

public partial class SensorDataService
{
    public async Task SetIncidentSeverityAsync(int incidentId, int tenantId, IncidentSeverity severity)
    {
        // Filtering on both id and tenant means a wrong tenant simply updates zero rows, and
        // nothing reports it. ExecuteUpdateAsync writes straight to the database without loading
        // the incident.
        await using var db = await _dbFactory.CreateDbContextAsync();
        await db.Incidents
            .Where(i => i.Id == incidentId && i.TenantId == tenantId)
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.Severity, severity));
    }

    public async Task SetIncidentConfidenceAsync(int incidentId, int tenantId, Models.IncidentConfidence confidence)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // This is the same tenant-scoped single-column update as the severity setter, applied to
        // Confidence.
        await db.Incidents
            .Where(i => i.Id == incidentId && i.TenantId == tenantId)
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.Confidence, confidence));
    }

    /// <summary>
    /// Upgrades the confidence of the latest open incident for the given (site, domain) to
    /// minimumConfidence if it currently has a lower value.
    /// No-op when siteId is null.
    /// </summary>
    public async Task EscalateIncidentConfidenceAsync(int tenantId, int? siteId, string eventDomain,
        Models.IncidentConfidence minimumConfidence)
    {
        if (siteId == null) return;
        await using var db = await _dbFactory.CreateDbContextAsync();

        // The Confidence < minimumConfidence filter means confidence is only ever raised. Among
        // ongoing incidents still below the minimum, the newest by TriggeredAt is chosen. So if
        // the newest ongoing incident already meets the minimum, an older one that is below it can
        // be raised instead.
        var incident = await db.Incidents
            .Where(i => i.TenantId == tenantId && i.SiteId == siteId.Value &&
                        i.EventDomain == eventDomain && i.Status == IncidentStatus.Ongoing &&
                        i.Confidence < minimumConfidence)
            .OrderByDescending(i => i.TriggeredAt)
            .FirstOrDefaultAsync();

        if (incident is null) return;

        // The query is tracked, so SaveChangesAsync writes only this changed column.
        incident.Confidence = minimumConfidence;
        await db.SaveChangesAsync();
    }

    public async Task MarkIncidentsReadAsync(int siteId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The update is scoped only by site id, and the !IsRead filter limits it to rows that
        // actually change.
        await db.Incidents.Where(i => i.SiteId == siteId && !i.IsRead)
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.IsRead, true));
    }

    public async Task<List<Person>> GetUserPersonsAsync(int tenantId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Persons.AsNoTracking().Where(p => p.TenantId == tenantId).OrderBy(p => p.Name).ToListAsync();
    }

    public async Task<Person?> GetPersonAsync(int id, int tenantId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Persons.FirstOrDefaultAsync(p => p.Id == id && p.TenantId == tenantId);
    }

    public async Task<Person?> GetPersonByTokenAsync(Guid token)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The sensor path takes priority: a matching PulseTracker sensor linked to a person wins
        // even if a person row carries the same token. If that sensor's person row is missing, the
        // lookup falls through to the person's own token.
        var sensor = await db.Sensors.FirstOrDefaultAsync(s => s.Token == token && s.Type == SensorType.PulseTracker && s.PersonId != null);
        if (sensor != null)
        {
            var personViaSensor = await db.Persons.FirstOrDefaultAsync(p => p.Id == sensor.PersonId);
            if (personViaSensor != null)
            {
                // On both success paths the token is mapped to the person's tenant in _tokenCache.
                // A null result registers nothing.
                _tokenCache.Register(token, personViaSensor.TenantId);
                return personViaSensor;
            }
        }

        var person = await db.Persons.FirstOrDefaultAsync(p => p.Token == token);
        if (person != null) _tokenCache.Register(token, person.TenantId);
        return person;
    }

    public async Task<Person> CreatePersonAsync(Person person)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The first save assigns person.Id so the sensor can reference it. The two saves are
        // separate, so if the second one fails, the person is already stored with no sensor.
        db.Persons.Add(person);
        await db.SaveChangesAsync();

        // Auto-create a backing PersonTag sensor
        var sensor = new Sensor
        {
            Name = person.Name,
            Type = SensorType.PulseTracker,
            Status = SensorStatus.Online,
            Unit = "",
            PersonId = person.Id,
            Token = Guid.NewGuid(),
        };
        db.Sensors.Add(sensor);
        await db.SaveChangesAsync();

        // This receives the saved sensor with its database Id and its newly generated Token.
        await RegisterInCacheAsync(sensor);

        return person;
    }

    public async Task UpdatePersonAsync(Person person)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        db.Persons.Update(person);
        // Update marks every property as modified, so Token is excluded explicitly. The stored
        // token therefore survives whatever value the incoming object carries.
        db.Entry(person).Property(p => p.Token).IsModified = false;
        await db.SaveChangesAsync();
    }

    public async Task<(List<PersonEvent> Events, int Total, Dictionary<int, int> NormalizedIds)> GetPersonEventsAsync(
        int personId, int page = 1, int pageSize = 50)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var q = db.PersonEvents.Where(e => e.PersonId == personId);
        // Total is counted over all of the person's events, before paging.
        var total = await q.CountAsync();
        // Pages start at 1: page 3 with pageSize 50 skips 100 rows and returns rows 101 to 150.
        var events = await q.OrderByDescending(e => e.Timestamp).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();
        var ids = events.Select(e => e.Id).ToList();
        // This maps PersonEventId to the NormalizedEvent Id, but only for events on this page.
        // Events with no normalized record are absent from the map, and two records pointing at
        // one event make ToDictionaryAsync throw.
        var normalizedIds = await db.NormalizedEvents
            .Where(n => n.PersonEventId != null && ids.Contains(n.PersonEventId!.Value))
            .ToDictionaryAsync(n => n.PersonEventId!.Value, n => n.Id);
        return (events, total, normalizedIds);
    }

    public async Task<(int LastHour, int ToDay, int Total)> GetPersonEventCountsAsync(int personId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var now = DateTime.UtcNow;
        // This truncates to the top of the current UTC hour: at 14:37 it gives 14:00, so LastHour
        // counts events since 14:00, not over the past 60 minutes.
        var hourStart = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
        // now is UTC and Date keeps that kind, so ToUniversalTime leaves it at midnight UTC.
        var dayStart = now.Date.ToUniversalTime();
        var q = db.PersonEvents.Where(e => e.PersonId == personId);
        var lastHour = await q.CountAsync(e => e.Timestamp >= hourStart);
        var toDay = await q.CountAsync(e => e.Timestamp >= dayStart);
        var total = await q.CountAsync();
        return (lastHour, toDay, total);
    }

    public async Task<Sensor?> GetPersonSensorAsync(int personId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Sensors.AsNoTracking()
            .FirstOrDefaultAsync(s => s.PersonId == personId && s.Type == SensorType.PulseTracker);
    }

    public async Task<(List<SensorReading> Readings, int Total, Dictionary<int, int> NormalizedIds)> GetPersonSensorReadingsAsync(
        int personId, int page = 1, int pageSize = 50)
    {
        var sensor = await GetPersonSensorAsync(personId);
        // A person without a PulseTracker sensor gets empty results rather than null.
        if (sensor == null) return ([], 0, []);
        var (readings, normalizedIds) = await GetSensorReadingsPageAsync(sensor.Id, page, pageSize);
        // Only the third element of the counts is used. The readings and the total come from
        // separate queries, so they can differ if rows arrive in between.
        var (_, _, total) = await GetSensorReadingCountsAsync(sensor.Id);
        return (readings, total, normalizedIds);
    }

    public async Task<(int LastHour, int ToDay, int Total)> GetPersonReadingCountsAsync(int personId)
    {
        var sensor = await GetPersonSensorAsync(personId);
        if (sensor == null) return (0, 0, 0);
        return await GetSensorReadingCountsAsync(sensor.Id);
    }

    public async Task<List<Incident>> GetPersonIncidentsAsync(int personId, int count = 100, int? tenantId = null)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var q = db.Incidents.AsNoTracking().Where(i => i.PersonId == personId);
        if (tenantId.HasValue)
        {
            // The value is copied to a non-nullable local so the query lambda captures a plain
            // int.
            int tid = tenantId.Value;
            q = q.Where(i => i.TenantId == tid);
        }
        // Id breaks ties on TriggeredAt, so Take(count) cuts at a repeatable point.
        return await q.OrderByDescending(i => i.TriggeredAt).ThenByDescending(i => i.Id).Take(count).ToListAsync();
    }

    public async Task<int> GetUnreadPersonIncidentCountAsync(int personId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Incidents.CountAsync(i => i.PersonId == personId && !i.IsRead);
    }

    public async Task MarkPersonIncidentsReadAsync(int personId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        await db.Incidents.Where(i => i.PersonId == personId && !i.IsRead)
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.IsRead, true));
    }

    public async Task<List<IncidentListEntry>> GetRecentActiveIncidentsAsync(int tenantId, int count = 5)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Only incidents tied to a site or a person are listed, ordered by severity first and then
        // by recency. SourceId prefers PersonId. SourceName uses the person name (or empty) for
        // person incidents, otherwise the site name, falling back to SensorName when there is no
        // Site.
        return await db.Incidents
            .AsNoTracking()
            .Where(i => i.TenantId == tenantId && i.Status == IncidentStatus.Ongoing && (i.SiteId != null || i.PersonId != null))
            .Select(i => new IncidentListEntry
            {
                Id = i.Id,
                IsPersonIncident = i.PersonId != null,
                SourceId = i.PersonId ?? i.SiteId,
                SourceName = i.PersonId != null
                    ? (i.PersonName ?? string.Empty)
                    : (i.Site != null ? i.Site.Name : i.SensorName),
                RuleName = i.RuleName,
                TriggeredAt = i.TriggeredAt,
                Severity = i.Severity,
                Status = i.Status,
            })
            .OrderByDescending(i => i.Severity)
            .ThenByDescending(i => i.TriggeredAt)
            .Take(count)
            .ToListAsync();
    }

    public async Task<List<Incident>> GetSensorIncidentsAsync(int sensorId, int count = 20)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Incidents are returned tracked and newest first, filtered only by sensor id.
        return await db.Incidents
            .Where(i => i.SensorId == sensorId)
            .OrderByDescending(i => i.TriggeredAt)
            .Take(count)
            .ToListAsync();
    }

    public async Task<int> GetOngoingIncidentCountAsync(int tenantId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // This uses the same filter as GetRecentActiveIncidentsAsync, so the count matches the
        // pool that list draws from.
        return await db.Incidents.CountAsync(i =>
            i.TenantId == tenantId && i.Status == IncidentStatus.Ongoing && (i.SiteId != null || i.PersonId != null));
    }
}
