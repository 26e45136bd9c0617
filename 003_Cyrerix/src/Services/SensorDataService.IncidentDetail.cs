/*
 * Loads one incident for a tenant, reading its stored fields plus the current names of its linked
 * site and person in a single query, then maps the row to an IncidentDetailModel.
 */
using Cyrerix.Data;
using Cyrerix.Models;
using Microsoft.EntityFrameworkCore;

namespace Cyrerix.Services;

public partial class SensorDataService
{
    // ── Incidents ─────────────────────────────────────────────────────

    /// <summary>Fetch a single incident scoped to a tenant.</summary>
    public async Task<IncidentDetailModel?> GetIncidentAsync(int id, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Filtering on both id and tenantId means an incident belonging to another tenant returns
        // null, just like one that does not exist.
        var r = await db.Incidents
            .AsNoTracking()
            .Where(x => x.Id == id && x.TenantId == tenantId)
            .Select(x => new
            {
                x.Id, x.PersonId, x.SiteId,
                PersonName  = x.PersonName,
                SensorName  = x.SensorName,
                RuleName    = x.RuleName,
                x.EventDomain, x.EventCount,
                x.TriggerValue, x.TriggerUnit,
                x.TriggeredAt, x.LastEventAt,
                x.ResolvedAt, x.ResolvedBy,
                x.Title, x.DistinctSourceCount,
                x.Severity, x.Confidence, x.Status,
                x.ExternalReference,
                // Live names from the linked entities (null when they no longer exist)
                SiteName      = x.Site       != null ? x.Site.Name       : null,
                LivePersonName = x.Person   != null ? x.Person.Name      : null
            })
            .FirstOrDefaultAsync();

        // No matching row for this id and tenant.
        if (r == null) return null;
        // A person incident (PersonId set) uses PersonId as SourceId and prefers the stored person
        // name, then the live one, then an empty string. Otherwise SiteId is used with the live
        // site name, falling back to SensorName. For example, PersonId null, SiteId 7 and a
        // deleted site give SourceId 7 and the sensor name.
        return new IncidentDetailModel
        {
            Id            = r.Id,
            IsPersonIncident = r.PersonId.HasValue,
            SourceId      = r.PersonId ?? r.SiteId,
            SourceName    = r.PersonId.HasValue
                ? (r.PersonName ?? r.LivePersonName ?? string.Empty)
                : (r.SiteName ?? r.SensorName),
            SensorName    = r.SensorName,
            RuleName      = r.RuleName,
            EventDomain   = r.EventDomain,
            EventCount    = r.EventCount,
            TriggerValue  = r.TriggerValue,
            TriggerUnit   = r.TriggerUnit,
            TriggeredAt   = r.TriggeredAt,
            LastEventAt   = r.LastEventAt,
            ResolvedAt    = r.ResolvedAt,
            ResolvedBy    = r.ResolvedBy,
            Title         = r.Title,
            DistinctSourceCount = r.DistinctSourceCount,
            Severity      = r.Severity,
            Confidence    = r.Confidence,
            Status        = r.Status,
            ExternalReference = r.ExternalReference
        };
    }
}
