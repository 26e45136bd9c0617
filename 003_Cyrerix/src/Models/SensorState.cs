/*
 * Tracks one alarm condition on a panel, placed by panel, optional zone and partition. It carries
 * domain, severity, protocol and codes, plus when it became active and when it was restored.
 */
namespace Cyrerix.Models;

public class SensorState
{
    public int Id { get; set; }

    public int PanelId { get; set; }

    public AlarmPanel? Panel { get; set; }

    public int? ZoneNumber { get; set; }

    public int? Partition { get; set; }

    public EventDomain Domain { get; set; }

    public EventSeverity Severity { get; set; }

    public bool IsActive { get; set; }

    public DateTime ActiveSince { get; set; }

    public DateTime? RestoredAt { get; set; }

    /// <summary>
    /// The raising and restoring normalized event ids are both nullable, so either may be absent.
    /// </summary>
    public int? AlarmNormalizedEventId { get; set; }

    public int? RestoreNormalizedEventId { get; set; }

    public int TenantId { get; set; }

    public string Protocol { get; set; } = string.Empty;

    public string AlarmCode { get; set; } = string.Empty;

    public string EventType { get; set; } = string.Empty;

    // Plain column, not a navigation.
    public int? SiteId { get; set; }
}
