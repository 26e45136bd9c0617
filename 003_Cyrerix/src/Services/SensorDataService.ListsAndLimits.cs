/*
 * Reads and writes a tenant's sites, sensors, normalized events and incidents for list pages and
 * the sensor limit editor. Each public method opens its own context from _dbFactory, and the
 * context is disposed when the method returns. Reads use AsNoTracking; only the limit update loads
 * a tracked sensor so that SaveChangesAsync can write it. Counts and pages of events and incidents
 * share one private filter per kind, so a count covers the same rows the pages step through.
 * Page-number wrappers turn a 1-based page into a skip and pass it to the slice methods, which
 * check skip and take.
 */
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services
{
  public partial class SensorDataService
  {
    public async Task<Site?> GetSiteHeaderAsync(int siteId, int tenantId)
    {
      using var db = await _dbFactory.CreateDbContextAsync();
      // Returns null both when the site does not exist and when it belongs to another tenant, so a
      // caller cannot tell these cases apart.
      return await db.Sites.AsNoTracking().FirstOrDefaultAsync(s => s.Id == siteId && s.TenantId == tenantId);
    }

    public async Task<List<Sensor>> GetZoneSensorsAsync(int siteId, int zoneId, int tenantId)
    {
      using var db = await _dbFactory.CreateDbContextAsync();
      // The tenant is checked through the sensor's Site navigation, because the sensor is matched
      // by its site and zone ids rather than by a tenant id of its own.
      return await db.Sensors.AsNoTracking()
        .Where(s => s.SiteId == siteId && s.ZoneId == zoneId && s.Site!.TenantId == tenantId)
        .OrderBy(s => s.Name)
        .ToListAsync();
    }

    public async Task UpdateSensorLimitsAsync(int sensorId, int tenantId, double? high, double? low, double? hysteresis = null)
    {
      // The checks run before any database work. Both limits may be null, and either one may be
      // given alone.
      if (high is { } h && !double.IsFinite(h))
        throw new ArgumentException("The high limit must be a number.");
      if (low is { } l && !double.IsFinite(l))
        throw new ArgumentException("The low limit must be a number.");
      // The order is checked only when both limits are given. For example, low 20 with high 20 is
      // rejected, and low 19.9 is accepted.
      if (high is { } hi && low is { } lo && lo >= hi)
        throw new ArgumentException("The low limit must be below the high limit.");
      if (hysteresis is { } hy && (!double.IsFinite(hy) || hy < 0))
        throw new ArgumentException("The hysteresis must be zero or more.");
      // With high 30 and low 20 the gap is 10, so a hysteresis of 10 is rejected and 9.5 is
      // accepted. A hysteresis of zero skips this check.
      if (hysteresis is > 0 && high is { } hi2 && low is { } lo2 && hysteresis >= hi2 - lo2)
        throw new ArgumentException("The hysteresis must be smaller than the distance between the limits, or the sensor could never come back inside.");

      using var db = await _dbFactory.CreateDbContextAsync();
      // A sensor owned by another tenant is reported with the same exception as one that does not
      // exist.
      var sensor = await db.Sensors
          .FirstOrDefaultAsync(s => s.Id == sensorId && s.Site!.TenantId == tenantId)
          ?? throw new UnauthorizedAccessException("Sensor not found.");

      // Clearing both limits is allowed for any sensor type; only setting a limit needs a type for
      // which SensorMeta.SupportsLimits is true.
      if (!SensorMeta.SupportsLimits(sensor.Type) && (high.HasValue || low.HasValue))
        throw new ArgumentException("A " + SensorMeta.GetName(sensor.Type) + " sensor does not report a value that can have limits.");

      // Null here removes that limit. Because && binds tighter than ||, the hysteresis below
      // becomes null when both limits are null or when the hysteresis is null or 0.
      sensor.HighLimit = high;
      sensor.LowLimit = low;

      // The hysteresis is only kept while at least one limit is set and it is not zero.
      sensor.LimitHysteresis = high is null && low is null || hysteresis is null or 0 ? null : hysteresis;

      await db.SaveChangesAsync();
      // This runs only after SaveChangesAsync returns, so a failed save throws before the cache is
      // touched.
      RegisterInCache(sensor, tenantId);
    }

    /// <summary>
    /// Picks the value at index min(count - 1, floor((count - 1) * fraction)) of the ascending
    /// order. For example, count 10 and fraction 0.9 give floor(8.1) = 8, the ninth smallest value.
    /// An empty sequence yields null.
    /// </summary>
    private static Task<double?> Percentile(IQueryable<double> values, int count, double fraction) =>
        values.OrderBy(v => v).Skip((int)Math.Min(count - 1, Math.Floor((count - 1) * fraction))).Take(1)
            .Select(v => (double?)v).FirstOrDefaultAsync();

    /// <summary>
    /// The log query with every filter applied. Search matches the source
    /// and the event type through the search index. The domain list keeps
    /// only the categories that are ticked, and the date, site and sensor
    /// filters only apply when one is given.
    /// </summary>
    private static async Task<IQueryable<NormalizedEvent>> FilterNormalizedEventsAsync(
        ApplicationDbContext db, int tenantId, string? search, DateTime? from, DateTime? to,
        string[]? domains, int? siteId, int? sensorId)
    {
      // The tenant filter comes first, and each later filter narrows the query further.
      var query = db.NormalizedEvents.AsNoTracking().Where(e => e.TenantId == tenantId);
      if (!string.IsNullOrWhiteSpace(search))
        query = await SearchMatchedEventsQueryAsync(tenantId, search, db);
      // Both bounds are inclusive, so an event stamped exactly at from or to is kept.
      if (from != null) query = query.Where(e => e.Timestamp >= from);
      if (to != null) query = query.Where(e => e.Timestamp <= to);
      // A null array applies no domain filter, but an empty array matches no event at all.
      if (domains != null) query = query.Where(e => domains.Contains(e.Domain));
      if (siteId != null) query = query.Where(e => e.SiteId == siteId);
      if (sensorId != null) query = query.Where(e => e.SensorId == sensorId);
      return query;
    }

    /// <summary>
    /// How many normalized log entries the filter matches.
    /// </summary>
    public async Task<int> CountNormalizedEventsAsync(
        int tenantId, string? search = null, DateTime? from = null, DateTime? to = null,
        string[]? domains = null, int? siteId = null, int? sensorId = null)
    {
      using var db = await _dbFactory.CreateDbContextAsync();
      var query = await FilterNormalizedEventsAsync(db, tenantId, search, from, to, domains,
        siteId, sensorId);
      // The count uses the same filter as the slice method, so it gives the total the pages are
      // drawn from.
      return await query.CountAsync();
    }

    /// <summary>
    /// One page of the normalized event log, newest first.
    /// </summary>
    public Task<List<NormalizedEvent>> GetNormalizedEventsRowsAsync(
        int tenantId, int page, int pageSize, string sortColumn = "Timestamp", bool ascending = false,
        string? search = null, DateTime? from = null, DateTime? to = null, string[]? domains = null,
        int? siteId = null, int? sensorId = null) =>
        GetNormalizedEventsSliceAsync(tenantId, (page - 1) * pageSize, pageSize, sortColumn,
            ascending, search, from, to, domains, siteId, sensorId);

    /// <summary>
    /// A slice of the normalized event log in the requested sort order:
    /// <paramref name="take"/> entries after skipping the first
    /// <paramref name="skip"/>.
    /// </summary>
    public async Task<List<NormalizedEvent>> GetNormalizedEventsSliceAsync(
        int tenantId, int skip, int take, string sortColumn = "Timestamp", bool ascending = false,
        string? search = null, DateTime? from = null, DateTime? to = null, string[]? domains = null,
        int? siteId = null, int? sensorId = null)
    {
      // A skip of 0 is allowed, and take must be at least 1. A page-number caller with page 0
      // produces a negative skip, which is rejected here.
      ArgumentOutOfRangeException.ThrowIfNegative(skip);
      ArgumentOutOfRangeException.ThrowIfNegativeOrZero(take);
      using var db = await _dbFactory.CreateDbContextAsync();
      var query = await FilterNormalizedEventsAsync(db, tenantId, search, from, to, domains,
        siteId, sensorId);
      // Any column name not listed, "Timestamp" included, sorts by time only. The named columns
      // break ties by timestamp in the same direction as the main sort.
      IOrderedQueryable<NormalizedEvent> ordered = sortColumn switch
      {
        "Severity" => ascending
            ? query.OrderBy(e => e.Severity).ThenBy(e => e.Timestamp)
            : query.OrderByDescending(e => e.Severity).ThenByDescending(e => e.Timestamp),
        "Domain" => ascending
            ? query.OrderBy(e => e.Domain).ThenBy(e => e.Timestamp)
            : query.OrderByDescending(e => e.Domain).ThenByDescending(e => e.Timestamp),
        "Source" => ascending
            ? query.OrderBy(e => e.SourceName).ThenBy(e => e.Timestamp)
            : query.OrderByDescending(e => e.SourceName).ThenByDescending(e => e.Timestamp),
        _ => ascending
            ? query.OrderBy(e => e.Timestamp)
            : query.OrderByDescending(e => e.Timestamp),
      };
      return await ordered.Skip(skip).Take(take).ToListAsync();
    }

    // Matches incidents by the site they were raised on or by the person they
    // are about, depending on which kinds the page lists.
    private static IQueryable<Incident> FilterIncidents(
        ApplicationDbContext db, int tenantId, bool includeSite, bool includePerson,
        HashSet<IncidentSeverity>? severities, HashSet<IncidentStatus>? statuses)
    {
      // The tenant filter comes before the source filter, so every later branch stays inside one
      // tenant.
      var query = db.Incidents.AsNoTracking().Where(i => i.TenantId == tenantId);
      // An incident with both a site and a person passes whenever either kind is included.
      // Including neither kind yields an empty result instead of an unfiltered one.
      query = (includeSite, includePerson) switch
      {
        (true, true) => query.Where(i => i.SiteId != null || i.PersonId != null),
        (true, false) => query.Where(i => i.SiteId != null),
        (false, true) => query.Where(i => i.PersonId != null),
        (false, false) => query.Where(_ => false),
      };
      // A null or empty set applies no severity filter, unlike the event domains, where an empty
      // array matches nothing. The same rule holds for statuses.
      if (severities is { Count: > 0 })
      {
        var sev = severities.ToList();
        query = query.Where(i => sev.Contains(i.Severity));
      }
      if (statuses is { Count: > 0 })
      {
        var st = statuses.ToList();
        query = query.Where(i => st.Contains(i.Status));
      }
      return query;
    }

    public async Task<int> CountAllIncidentsAsync(int tenantId, bool includeSite, bool includePerson,
        HashSet<IncidentSeverity>? severities, HashSet<IncidentStatus>? statuses)
    {
      using var db = await _dbFactory.CreateDbContextAsync();
      // Shares FilterIncidents with the slice method, so the total matches the rows the pages
      // show.
      return await FilterIncidents(db, tenantId, includeSite, includePerson, severities, statuses).CountAsync();
    }

    /// <summary>
    /// One page of the incidents list, ordered by the requested column.
    /// </summary>
    public Task<List<IncidentListEntry>> GetAllIncidentsRowsAsync(
        int tenantId, int page, int pageSize, string sortColumn, bool sortAscending,
        bool includeSite, bool includePerson, HashSet<IncidentSeverity>? severities,
        HashSet<IncidentStatus>? statuses) =>
        GetAllIncidentsSliceAsync(tenantId, (page - 1) * pageSize, pageSize, sortColumn,
            sortAscending, includeSite, includePerson, severities, statuses);

    /// <summary>
    /// A slice of the incidents list, projected to the few columns the list
    /// shows, ordered by the requested column, then newest first.
    /// </summary>
    public async Task<List<IncidentListEntry>> GetAllIncidentsSliceAsync(
        int tenantId, int skip, int take, string sortColumn, bool sortAscending,
        bool includeSite, bool includePerson, HashSet<IncidentSeverity>? severities,
        HashSet<IncidentStatus>? statuses)
    {
      // Same bounds as the event slice: skip may be 0, and take must be positive.
      ArgumentOutOfRangeException.ThrowIfNegative(skip);
      ArgumentOutOfRangeException.ThrowIfNegativeOrZero(take);
      using var db = await _dbFactory.CreateDbContextAsync();
      // When a person id is present, the row counts as a person incident: its source id is the
      // person id and its name is the person name, or an empty string. Otherwise the source is the
      // site, named by the site, or by the sensor name when no site is loaded. For example,
      // PersonId 7 with a null PersonName gives SourceId 7 and SourceName "".
      var r3 = FilterIncidents(db, tenantId, includeSite, includePerson, severities, statuses)
        .Select(i => new IncidentListEntry
        {
          Id = i.Id,
          IsPersonIncident = i.PersonId != null,
          SourceId = i.PersonId ?? i.SiteId,
          SourceName = i.PersonId != null ? i.PersonName ?? string.Empty
            : i.Site != null ? i.Site.Name : i.SensorName,
          RuleName = i.RuleName,
          TriggeredAt = i.TriggeredAt,
          Severity = i.Severity,
          Confidence = i.Confidence,
          Status = i.Status,
          IsRead = i.IsRead,
          ResolvedAt = i.ResolvedAt,
        });
      // Unknown column names sort by trigger time. Sorting runs on the projected columns, so
      // "Source" orders by the computed source name.
      var ordered = sortColumn switch
      {
        "Source" => sortAscending
            ? r3.OrderBy(i => i.SourceName)
            : r3.OrderByDescending(i => i.SourceName),
        "Rule" => sortAscending
            ? r3.OrderBy(i => i.RuleName)
            : r3.OrderByDescending(i => i.RuleName),
        "Severity" => sortAscending
            ? r3.OrderBy(i => i.Severity)
            : r3.OrderByDescending(i => i.Severity),
        "Status" => sortAscending
            ? r3.OrderBy(i => i.Status)
            : r3.OrderByDescending(i => i.Status),
        _ => sortAscending
            ? r3.OrderBy(i => i.TriggeredAt)
            : r3.OrderByDescending(i => i.TriggeredAt),
      };
      // Ties on the chosen column fall back to newest trigger time and then to the highest id.
      // This gives rows with equal keys one fixed order, so consecutive pages neither repeat nor
      // skip rows.
      ordered = ordered.ThenByDescending(i => i.TriggeredAt).ThenByDescending(i => i.Id);
      return await ordered.Skip(skip).Take(take).ToListAsync();
    }

    /// <summary>
    /// Columns of the sensor list, projected in the database so the site and
    /// state trees of every sensor are not loaded.
    /// </summary>
    public async Task<List<SensorListRow>> GetSensorListRowsAsync(int tenantId)
    {
      using var db = await _dbFactory.CreateDbContextAsync();
      // No ordering is applied. The last value is true when at least one limit is set.
      return await db.Sensors.AsNoTracking()
        .Where(s => s.Site!.TenantId == tenantId)
        .Select(s => new SensorListRow(
            s.Id, s.Name, s.SiteId, s.Site!.Name, s.Type, s.Status, s.CurrentValue, s.Unit,
            s.LastSeen, s.HighLimit != null || s.LowLimit != null))
        .ToListAsync();
    }

    /// <summary>
    /// Light site list, one query, for the filters that need the id-to-name
    /// map. Ordered by id.
    /// </summary>
    public async Task<List<SiteRef>> GetSiteRefsAsync(int tenantId)
    {
      using var db = await _dbFactory.CreateDbContextAsync();
      // Sites carry the tenant id directly, so no navigation is needed for the filter.
      return await db.Sites.AsNoTracking()
        .Where(s => s.TenantId == tenantId)
        .OrderBy(s => s.Id)
        .Select(s => new SiteRef(s.Id, s.Name))
        .ToListAsync();
    }
  }
}
