using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// Zones: named areas inside a site, for organising outputs by place (a room, a row, a bay ...). Zones
/// may optionally be nested under a parent zone within the same site.
///
/// Zones are tenant- and site-scoped.
/// </summary>
public class ZoneService
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly ILogger<ZoneService> _log;

    public ZoneService(IDbContextFactory<ApplicationDbContext> dbFactory, ILogger<ZoneService> log)
    {
        _dbFactory = dbFactory;
        _log = log;
    }

    /// <summary>All zones in a site, ordered by name (flat list).</summary>
    public async Task<List<Zone>> GetZonesAsync(int siteId, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Zones.AsNoTracking()
            .Where(z => z.SiteId == siteId && z.TenantId == tenantId)
            .OrderBy(z => z.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Every zone of an organisation across all of its places, ordered by name.
    /// </summary>
    public async Task<List<Zone>> GetTenantZonesAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Zones.AsNoTracking()
            .Where(z => z.TenantId == tenantId)
            .OrderBy(z => z.Name)
            .ToListAsync();
    }

    /// <summary>
    /// The outputs in a zone and, recursively, all of its sub-zones. Anything that is not an output
    /// is left out.
    /// </summary>
    public static async Task<List<Sensor>> OutputsInZoneAsync(ApplicationDbContext db, int tenantId, int zoneId)
    {
        var zone = await db.Zones.AsNoTracking().FirstOrDefaultAsync(z => z.Id == zoneId && z.TenantId == tenantId);
        if (zone == null) return new List<Sensor>();

        var zones = await db.Zones.AsNoTracking()
            .Where(z => z.SiteId == zone.SiteId && z.TenantId == tenantId)
            .ToListAsync();
        // Only this site's zones are loaded, so the subtree never crosses into another site.
        var ids = DescendantIds(zones, zoneId);

        // Project only the columns we read below - never the whole row.
        var sensors = await db.Sensors.AsNoTracking()
            .Where(s => s.SiteId == zone.SiteId && s.ZoneId != null && ids.Contains(s.ZoneId.Value))
            .Select(s => new Sensor
            {
                Id = s.Id,
                Name = s.Name,
                Type = s.Type,
                SiteId = s.SiteId,
                ZoneId = s.ZoneId,
                OutputJson = s.OutputJson,
                CurrentValue = s.CurrentValue,
            })
            .ToListAsync();

        // The output filter runs in memory after the query, because OutputCatalog.IsOutput cannot
        // be translated to SQL.
        return sensors.Where(s => OutputCatalog.IsOutput(s.Type)).OrderBy(s => s.Name).ToList();
    }

    /// <summary>One zone, only if it belongs to the tenant and site.</summary>
    public async Task<Zone?> GetZoneAsync(int zoneId, int siteId, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Zones.AsNoTracking()
            .FirstOrDefaultAsync(z => z.Id == zoneId && z.SiteId == siteId && z.TenantId == tenantId);
    }

    public async Task<Zone> CreateZoneAsync(int tenantId, int siteId, string name, int? parentZoneId, string? description)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        var siteOk = await db.Sites.AnyAsync(s => s.Id == siteId && s.TenantId == tenantId);
        // The site is checked against the tenant before anything is written, so a zone can never
        // be created under another organisation's site.
        if (!siteOk) throw new UnauthorizedAccessException("The place does not belong to your organisation.");

        var zone = new Zone { TenantId = tenantId, SiteId = siteId };
        await ApplyDetailsAsync(db, zone, name, parentZoneId, description);
        db.Zones.Add(zone);
        await SaveAsync(db, zone.Name);
        return zone;
    }

    public async Task UpdateZoneAsync(int tenantId, int zoneId, string name, int? parentZoneId, string? description)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        // A zone of another tenant gives the same error as a missing one, so callers cannot tell
        // the two apart.
        var zone = await db.Zones.FirstOrDefaultAsync(z => z.Id == zoneId && z.TenantId == tenantId)
                   ?? throw new UnauthorizedAccessException("Zone not found.");
        await ApplyDetailsAsync(db, zone, name, parentZoneId, description);

        await SaveAsync(db, zone.Name);
    }

    /// <summary>Draws (or clears, with null/empty) a zone's ground footprint - a multi-polygon on the map.</summary>
    public async Task SetBoundaryAsync(int tenantId, int zoneId, IReadOnlyList<IReadOnlyList<GeoPoint>>? polygons)
    {
        // Validation runs before a context is opened, so bad input fails without a database
        // round-trip.
        var json = SerializeBoundary(polygons);

        using var db = await _dbFactory.CreateDbContextAsync();
        var zone = await db.Zones.FirstOrDefaultAsync(z => z.Id == zoneId && z.TenantId == tenantId)
                   ?? throw new UnauthorizedAccessException("Zone not found.");
        zone.BoundaryJson = json;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// The place's zones flattened into an indented, name-sorted list with each entry's depth (0 = top
    /// level). Sub-zones follow their parent; ones whose parent is missing are treated as top level so
    /// nothing drops off the list.
    /// </summary>
    public static List<(Zone Zone, int Depth)> Flatten(IReadOnlyCollection<Zone> zones, bool descending = false)
    {
        var ids = zones.Select(z => z.Id).ToHashSet();
        // A parent id that is not in the given set is mapped to the null key, so that zone is
        // walked as top level. For example, with zones {5 (parent 9), 6 (parent 5)} and no 9, 5
        // has depth 0 and 6 has depth 1.
        var byParent = zones.ToLookup(
            z => z.ParentZoneId is { } p && ids.Contains(p) ? (int?)p : null);

        var result = new List<(Zone, int)>();
        var seen = new HashSet<int>(); // guards against a cycle corrupting the nesting
        void Walk(int? parent, int depth)
        {
            var children = descending
                ? byParent[parent].OrderByDescending(z => z.Name, StringComparer.CurrentCultureIgnoreCase)
                : byParent[parent].OrderBy(z => z.Name, StringComparer.CurrentCultureIgnoreCase);
            foreach (var zone in children)
            {
                // Each zone is emitted at most once. Zones caught in a parent loop never hang from
                // a top-level entry, so they are left out entirely rather than repeated.
                if (!seen.Add(zone.Id)) continue;
                result.Add((zone, depth));
                Walk(zone.Id, depth + 1);
            }
        }
        Walk(null, 0);
        return result;
    }

    /// <summary>
    /// A zone and every zone nested anywhere under it (sub-zones, sub-sub-zones ...) - i.e. the whole
    /// subtree. Folding such a set in makes counting a zone include what is inside it.
    /// </summary>
    public static HashSet<int> DescendantIds(IReadOnlyCollection<Zone> zones, int zoneId)
    {
        var ids = new HashSet<int> { zoneId };
        var queue = new Queue<int>(new[] { zoneId });
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            // The set of ids already visited keeps a parent loop from enqueueing forever. The
            // start zone is always in the result, even when nothing names it as parent.
            foreach (var z in zones.Where(z => z.ParentZoneId == cur))
                if (ids.Add(z.Id)) queue.Enqueue(z.Id);
        }
        return ids;
    }

    /// <summary>
    /// Deletes a zone. Its sub-zones are hoisted to the deleted zone's parent (so nothing falls
    /// away) and any outputs that referenced it are unassigned first, so nothing is left pointing at a
    /// row that no longer exists.
    /// </summary>
    public async Task DeleteZoneAsync(int tenantId, int zoneId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var zone = await db.Zones.FirstOrDefaultAsync(z => z.Id == zoneId && z.TenantId == tenantId)
                   ?? throw new UnauthorizedAccessException("Zone not found.");

        await using var tx = await db.Database.BeginTransactionAsync();
        var parentId = zone.ParentZoneId;
        // Children are moved up before the zone is removed, so none keeps a parent id for a row
        // that is gone. Clearing the zone from outputs follows for the same reason. The
        // transaction makes both updates and the delete land together or not at all.
        await db.Zones.Where(z => z.ParentZoneId == zoneId && z.SiteId == zone.SiteId)
            .ExecuteUpdateAsync(s => s.SetProperty(z => z.ParentZoneId, parentId));
        await db.Sensors.Where(s => s.ZoneId == zoneId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.ZoneId, (int?)null));

        // ExecuteUpdateAsync writes straight to the database and does not touch tracked entities.
        // The tracked zone's own fields are unchanged, and only its removal is saved here.
        db.Zones.Remove(zone);
        await db.SaveChangesAsync();
        await tx.CommitAsync();

        _log.LogInformation("Zone {ZoneId} deleted from place {SiteId} by tenant {TenantId}", zoneId, zone.SiteId, tenantId);
    }

    /// <summary>
    /// Proves a zone belongs to the given site before it's saved against that site. A zone id from the
    /// browser is otherwise trusted - a zone is only ever saved in the place it belongs to, so anything
    /// else (including a zone without a place) is either a stale pick or a forged request.
    /// </summary>
    public static async Task EnsureZoneInSiteAsync(ApplicationDbContext db, int? zoneId, int? siteId)
    {
        if (zoneId == null) return;
        // A null site with a non-null zone always fails. A null zone means "no zone" and passes.
        var ok = siteId != null && await db.Zones.AnyAsync(z => z.Id == zoneId && z.SiteId == siteId);
        if (!ok) throw new ArgumentException("The selected zone does not belong to this place.");
    }

    /// <summary>
    /// Applies and validates the editable fields, then rejects a parent that would loop the zone back into
    /// itself or one of its own sub-zones.
    /// </summary>
    private static async Task ApplyDetailsAsync(ApplicationDbContext db, Zone zone, string name, int? parentZoneId, string? description)
    {
        // Name is trimmed before the length checks, so surrounding spaces do not count toward
        // MaxNameLength.
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new ArgumentException("Zone name is required.");
        if (name.Length > MaxNameLength) throw new ArgumentException($"Zone name can be at most {MaxNameLength} characters.");
        // A description that is blank or only whitespace is stored as null rather than as an empty
        // string.
        description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        if (description?.Length > MaxDescriptionLength) throw new ArgumentException($"Description can be at most {MaxDescriptionLength} characters.");

        if (parentZoneId != null)
        {
            var zones = await db.Zones.AsNoTracking()
                .Where(z => z.SiteId == zone.SiteId && z.TenantId == zone.TenantId)
                .Select(z => new { z.Id, z.ParentZoneId })
                .ToListAsync();
            var parentOf = zones.ToDictionary(z => z.Id, z => z.ParentZoneId);

            // The parent must be a zone of the same site and tenant. An id from elsewhere is
            // rejected before the loop walk.
            if (!parentOf.ContainsKey(parentZoneId.Value))
                throw new ArgumentException("The parent zone does not belong to this place.");

            // Walk up from the chosen parent; landing on this zone means it would be its own ancestor.
            int? cur = parentZoneId;
            while (cur != null)
            {
                // Id is 0 before the first save, so a new zone cannot yet be anyone's ancestor.
                // Skipping the match at 0 keeps it from colliding with a parent whose chain ends
                // at 0.
                if (cur == zone.Id && zone.Id != 0)
                    throw new ArgumentException("A zone cannot be placed inside itself or one of its own sub-zones.");
                // GetValueOrDefault gives null for an id outside this site, so the walk stops at
                // the top. A loop that existing rows already form without passing through this
                // zone would keep this walk going.
                cur = parentOf.GetValueOrDefault(cur.Value);
            }
        }

        // This check is only a friendly early error and leaves a race open. SaveAsync turns a
        // unique-constraint failure into the same message.
        var exists = await db.Zones.AsNoTracking()
            .AnyAsync(z => z.SiteId == zone.SiteId && z.Id != zone.Id && z.Name == name);
        if (exists) throw new ArgumentException($"A zone named '{name}' already exists in this place.");

        zone.Name = name;
        zone.Description = description;
        zone.ParentZoneId = parentZoneId;
    }

    private static async Task SaveAsync(ApplicationDbContext db, string name)
    {
        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase) == true)
        {
            throw new ArgumentException($"A zone named '{name}' already exists in this place.");
        }
    }

    // ----- Boundary geometry (stored as JSON) -----

    public const int MaxNameLength = 100;
    public const int MaxDescriptionLength = 500;
    public const int MaxPolygons = 50;
    public const int MaxVerticesPerPolygon = 1000;

    /// <summary>A map point, compact enough to store a whole footprint as small JSON.</summary>
    public readonly record struct GeoPoint(double Lat, double Lng);

    /// <summary>
    /// Serialises a footprint to <c>[[[lat,lng]...]...]</c>, validating as it goes. Null or empty clears
    /// it. A polygon needs at least three points; a zone holds up to <see cref="MaxPolygons"/> polygons.
    /// </summary>
    public static string? SerializeBoundary(IReadOnlyList<IReadOnlyList<GeoPoint>>? polygons)
    {
        if (polygons == null || polygons.Count == 0) return null;
        if (polygons.Count > MaxPolygons)
            throw new ArgumentException($"A zone can have at most {MaxPolygons} polygons.");

        var serialized = new List<double[][]>();
        foreach (var poly in polygons)
        {
            if (poly.Count < 3) throw new ArgumentException("A polygon needs at least three points.");
            if (poly.Count > MaxVerticesPerPolygon) throw new ArgumentException($"A polygon can have at most {MaxVerticesPerPolygon} points.");
            foreach (var p in poly)
            {
                // NaN and infinity are rejected alongside out-of-range values, because they would
                // not round-trip as valid points.
                if (!double.IsFinite(p.Lat) || !double.IsFinite(p.Lng) || Math.Abs(p.Lat) > 90 || Math.Abs(p.Lng) > 180)
                    throw new ArgumentException("A point is outside the valid latitude/longitude range.");
            }
            // Round to ~1 cm so the JSON stays small without losing meaningful precision.
            serialized.Add(poly.Select(p => new[] { Math.Round(p.Lat, 7), Math.Round(p.Lng, 7) }).ToArray());
        }

        return JsonSerializer.Serialize(serialized);
    }

    /// <summary>
    /// Reads a stored footprint - the polygons that make up a zone - back to points. Accepts only the
    /// <c>[[[lat,lng]...]...]</c> shape; an unreadable footprint is treated as none, and a
    /// polygon that can't be drawn is dropped rather than rejected.
    /// </summary>
    public static List<List<GeoPoint>> ParseBoundary(string? json)
    {
        var polygons = new List<List<GeoPoint>>();
        if (string.IsNullOrWhiteSpace(json)) return polygons;

        try
        {
            // The literal "null" deserialises to null and gives no polygons. Input that does not
            // fit double[][][] throws JsonException and is caught below.
            foreach (var poly in JsonSerializer.Deserialize<double[][][]>(json) ?? Array.Empty<double[][]>())
            {
                // Entries with fewer than two numbers are skipped, and any numbers beyond the
                // first two are ignored. If a polygon is left with fewer than three points, it is
                // dropped.
                var points = poly.Where(p => p.Length >= 2).Select(p => new GeoPoint(p[0], p[1])).ToList();
                if (points.Count >= 3) polygons.Add(points);
            }
        }
        catch (JsonException) { /* treat as no boundary */ }

        return polygons;
    }
}
