namespace Cyrerix.Models;

/// <summary>
/// A named zone within a site. Optional ParentZoneId enables hierarchy.
/// </summary>
public class Zone
{
    public int Id { get; set; }
    /// <summary>
    /// TenantId and SiteId are stored as plain numbers; nothing in this type checks that a parent
    /// zone belongs to the same tenant or site.
    /// </summary>
    public int TenantId { get; set; }
    public int SiteId { get; set; }

    /// <summary>Optional parent zone; null = top-level.</summary>
    public int? ParentZoneId { get; set; }

    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }

    /// <summary>JSON encoding of the zone boundary.</summary>
    public string? BoundaryJson { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
