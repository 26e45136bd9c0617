/*
 * A tenant's physical location, with optional coordinates and the sensors installed there.
 */
namespace Cyrerix.Models;

public class Site
{
    public int Id { get; set; }

    public int TenantId { get; set; }

    public Tenant Tenant { get; set; } = null!;

    public string Name { get; set; } = string.Empty;

    public string Location { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public double? Latitude { get; set; }

    public double? Longitude { get; set; }

    public string? UserId { get; set; }

    public ICollection<Sensor> Sensors { get; set; } = [];

    /// <summary>
    /// This is the latest LastSeen across Sensors, or null when it holds none; sensors last seen at
    /// 09:00 and 09:05 give 09:05.
    /// </summary>
    public DateTime? LastSeen() =>
        Sensors.Count == 0 ? null : Sensors.Max(s => s.LastSeen);
}
