/*
 * Describes an alarm panel: its tenant, an optional site, its numbered zones and an online status,
 * with a random token made for each new instance.
 */
namespace Cyrerix.Models;

public class AlarmPanel
{
	public int Id { get; set; }

	public Guid Token { get; set; } = Guid.NewGuid();

	public string Name { get; set; } = string.Empty;

	public string AccountCode { get; set; } = string.Empty;

	public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

	/// <summary>
	/// New instances start Offline, with LastSeen stamped in UTC when the object is built.
	/// </summary>
	public SensorStatus Status { get; set; } = SensorStatus.Offline;

	public DateTime LastSeen { get; set; } = DateTime.UtcNow;

	public string? EncryptionKey { get; set; }

	public string? Description { get; set; }

	public int TenantId { get; set; }

	public int? SiteId { get; set; }
	public Site? Site { get; set; }

	public ICollection<AlarmPanelZone> Zones { get; set; } = new List<AlarmPanelZone>();
}
