using Cyrerix.Models;

namespace Cyrerix.Services;

public partial class SensorDataService
{
	/// <summary>A panel plus its alarm-zone → sensor map.</summary>
	public sealed class AlarmPanelDetailModel {
		public int Id { get; init; }
		public string Name { get; init; } = "";
		public string? Description { get; init; }
		public string AccountCode { get; init; } = "";
		public DateTime CreatedAt { get; init; }
		public SensorStatus Status { get; init; }
		public DateTime LastSeen { get; init; }
		public bool EncryptionEnabled { get; init; }
		public int? SiteId { get; init; }
		public string? SiteName { get; init; }
		/// <summary>
		/// Empty, not null, when a panel has no zones, so IsAffectedBy matches only the panel key.
		/// </summary>
		public List<AlarmPanelZoneRow> Zones { get; init; } = [];

		/// <summary>Whether a sensor write/delete on the sensor with this key
		/// (SensorId, or a negative AlarmPanelId for the panel) should reload
		/// this panel: the panel itself, or one of its zones.</summary>
		public bool IsAffectedBy(int updatedId) =>
			updatedId == -Id ||
			Zones.Any(z => z.SensorId == updatedId);
	}

	/// <summary>
	/// One row of statistics per sensor slot; Last is the time of the final reading and LastValue
	/// its value.
	/// </summary>
	private sealed record SensorSlotRow(DateTime Last, double Average, double Max, int Count, double LastValue);
	private sealed record DayCountRow(string Day, int Count);
}
