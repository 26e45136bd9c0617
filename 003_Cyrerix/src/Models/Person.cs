namespace Cyrerix.Models;

/// <summary>
/// A tracked person who reports location and status, addressed by Token.
/// </summary>
public class Person
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>Random per-person GUID, e.g. for the webhook URL path.</summary>
    public Guid Token { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Both default to creation time; HasReported relies on LastSeen moving past CreatedAt by more
    /// than 2 seconds.
    /// </summary>
    public DateTime LastSeen { get; set; } = DateTime.UtcNow;

    public int TenantId { get; set; }
    public Tenant Tenant { get; set; } = null!;

    // Whether this person has reported at least once since being created.
    public bool HasReported => LastSeen > CreatedAt.AddSeconds(2);

    /// <summary>
    /// Status and the last position reflect the most recent report.
    /// </summary>
    public PersonStatus Status { get; set; }
    public double? LastLatitude { get; set; }
    public double? LastLongitude { get; set; }

    /// <summary>
    /// Toggles the person's pulse reporting.
    /// </summary>
    public bool PulseEnabled { get; set; }

    // Uptime monitoring: when on, the person is checked against LastSeen.
    public bool MonitorUptime { get; set; } = false;

    // Minutes since LastSeen before the person counts as offline.
    public int? UptimeThresholdMinutes { get; set; }

    /// <summary>The client info of the most recent report.</summary>
    public string? LastDeviceInfo { get; set; }

    /// <summary>This person's events.</summary>
    public ICollection<PersonEvent> Events { get; set; } = new List<PersonEvent>();
}
