/*
 * Reads an incident's event timeline and a camera's live settings from the database, with each
 * call opening and disposing its own context from the factory. The timeline method loads a small
 * projection of the incident scoped to the tenant and builds a time window from it. It then
 * narrows the normalized events by domain, and then by person or by the site's sensors, and
 * returns at most the limit, oldest first. The camera method looks up a sensor by token and type
 * code and maps it to a config record, or returns null when nothing matches.
 */
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;
using System.Text.Json;

namespace Cyrerix.Services;

/// <summary>
/// Provides sensor and normalized event data.
/// </summary>
public partial class SensorDataService
{
    /// <summary>
    /// Returns normalized events related to an incident: those within
    /// [triggeredAt-30s, endWindow+5m] from the same domain, filtered by the
    /// incident's person or, failing that, by the sensors in the incident's site.
    /// </summary>
    public async Task<List<NormalizedEvent>> GetIncidentTimelineAsync(
        int incidentId, int tenantId, int limit = IncidentTimelineLimit)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        // The tenant check means an incident id from another tenant yields an empty list instead
        // of foreign events.
        var incident = await db.Incidents.AsNoTracking()
            .Where(x => x.Id == incidentId && x.TenantId == tenantId)
            .Select(x => new
            {
                x.PersonId,
                x.SiteId,
                x.EventDomain,
                x.Status,
                x.TriggeredAt,
                x.LastEventAt
            })
            .FirstOrDefaultAsync();

        if (incident is null)
        {
            return new List<NormalizedEvent>();
        }

        var from = incident.TriggeredAt.AddSeconds(-30);
        // An ongoing incident has no final event yet, so the window runs to now plus five minutes;
        // for example, a closed incident triggered at 10:00:00 with its last event at 10:12:00
        // gives 09:59:30 to 10:17:00.
        var to = incident.Status == IncidentStatus.Ongoing
            ? DateTime.UtcNow.AddMinutes(5)
            : incident.LastEventAt.AddMinutes(5);

        var q = db.NormalizedEvents.AsNoTracking()
            .Where(e => e.TenantId == tenantId && e.Timestamp >= from && e.Timestamp <= to);

        if (!string.IsNullOrEmpty(incident.EventDomain))
        {
            var domain = incident.EventDomain;
            q = q.Where(e => e.Domain == domain);
        }

        // A person filter takes priority, and sensors at the site are used only when no person is
        // set; an incident with neither returns an empty list.
        if (incident.PersonId.HasValue)
        {
            var personId = incident.PersonId.Value;
            q = q.Where(e => e.PersonId == personId);
        }
        else if (incident.SiteId.HasValue)
        {
            var siteId = incident.SiteId.Value;
            var sensorIds = await db.Sensors
                .Where(s => s.SiteId == siteId)
                .Select(s => s.Id)
                .ToListAsync();

            // A site without sensors returns early, since no event could match.
            if (sensorIds.Count == 0)
            {
                return new List<NormalizedEvent>();
            }

            // Events with no sensor are excluded; the id list is sent to the database as part of
            // the query.
            q = q.Where(e => e.SensorId != null && sensorIds.Contains(e.SensorId.Value));
        }
        else
        {
            return new List<NormalizedEvent>();
        }

        // Descending order before Take keeps the newest events when more than the limit match, and
        // Id breaks ties between equal timestamps.
        var timeline = await q
            .OrderByDescending(e => e.Timestamp)
            .ThenByDescending(e => e.Id)
            .Take(limit)
            .Select(e => new NormalizedEvent
            {
                Id = e.Id,
                Timestamp = e.Timestamp,
                Domain = e.Domain,
                Category = e.Category,
                EventType = e.EventType,
                Nature = e.Nature,
                Severity = e.Severity,
                Protocol = e.Protocol,
                SourceName = e.SourceName,
                NumericValue = e.NumericValue,
                NumericUnit = e.NumericUnit,
                Latitude = e.Latitude,
                Longitude = e.Longitude,
                SensorId = e.SensorId,
                PersonId = e.PersonId,
                TenantId = e.TenantId,
                SiteId = e.SiteId
            })
            .ToListAsync();

        // newest first → timeline oldest-first
        timeline.Reverse();
        return timeline;
    }

    /// <summary>
    /// Returns live camera configuration for the sensor identified by the given
    /// publish token. The token identifies the sensor and tenant.
    /// </summary>
    public async Task<LiveCameraConfig?> GetLiveCameraConfigAsync(Guid token)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        // Both the token and the type code must match, so a token belonging to a sensor of another
        // type returns null.
        var row = await db.Sensors
            .Where(s => (int)s.Type == 104 && s.Token == token)
            .Select(s => new
            {
                s.Id,
                s.Token,
                s.RtspUrl,
                s.SnapshotIntervalSeconds,
                s.SnapshotArchiveIntervalSeconds,
                HasEdgeSecret = s.EdgeSecretHash != null
            })
            .FirstOrDefaultAsync();

        // A missing RTSP URL becomes an empty string, and only the presence of the edge secret
        // hash is passed on, not the hash itself.
        return row is null
            ? null
            : new LiveCameraConfig(row.Token, row.RtspUrl ?? "", row.Id, row.SnapshotIntervalSeconds, row.SnapshotArchiveIntervalSeconds, row.HasEdgeSecret);
    }
}
