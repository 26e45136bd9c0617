/*
 * Links one named, numbered zone of a panel to an optional sensor; a null SensorId means no sensor
 * is linked.
 */
namespace Cyrerix.Models;

public class AlarmPanelZone
{
	public int Id { get; set; }

	public int PanelId { get; set; }
	public AlarmPanel Panel { get; set; } = null!;

	public string ZoneName { get; set; } = string.Empty;

	public int ZoneNumber { get; set; }

	public int? SensorId { get; set; }
	public Sensor? Sensor { get; set; }
}
