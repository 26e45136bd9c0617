namespace Cyrerix.Models;

/// <summary>A geofence whose kind drives how it behaves.</summary>
public class Geofence
{
    public int Id { get; set; }
    public int TenantId { get; set; }
    /// <summary>The site the geofence belongs to, or null.</summary>
    public int? SiteId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>The fence shape; a circle uses the center and radius, an area uses the polygon.</summary>
    public GeofenceKind Kind { get; set; }
    /// <summary>
    /// Used only for circle fences; an area fence keeps its shape in PolygonJson and leaves these
    /// as they are.
    /// </summary>
    public double CenterLat { get; set; }
    public double CenterLng { get; set; }
    /// <summary>The circle radius in meters, used when Kind is a circle.</summary>
    public double RadiusMeters { get; set; } = 100.0;
    /// <summary>The polygon vertices as JSON, used when Kind is an area.</summary>
    public string? PolygonJson { get; set; }
    /// <summary>
    /// Set from the UTC clock when the object is built; a value loaded from the database overwrites
    /// it, so this default only applies to new geofences.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
