/*
 * Defines a tenant's named arming profile for one site, noting whether bypass is allowed and who
 * armed it and when.
 */
namespace Cyrerix.Models;

public class ArmingProfile
{
	public int Id { get; set; }
	public int TenantId { get; set; }
	public int SiteId { get; set; }

	public string Name { get; set; } = string.Empty;

	public bool AllowBypass { get; set; }
	public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
	public DateTime? ArmedAt { get; set; }
	public string? ArmedBy { get; set; }
	public string? BypassedJson { get; set; }
}

/// <summary>
/// Pairs a profile with a sensor, by ids only.
/// </summary>
public class ArmingProfileSensor
{
	public int ProfileId { get; set; }
	public int SensorId { get; set; }
}
