namespace Cyrerix.Models;

/// <summary>
/// A named set of weekly and one-off entries interpreted in TimeZoneId.
/// </summary>
public class Schedule
{
    public int Id { get; set; }
    public int TenantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }

    /// <summary>Time zone used to interpret the entries' times. Null = server-local time.</summary>
    public string? TimeZoneId { get; set; }

    /// <summary>The typed-entry model (ScheduleDefinition), stored as JSON.</summary>
    public string DefinitionJson { get; set; } = ScheduleDefinition.EmptyJson;
    /// <summary>
    /// The definition defaults to EmptyJson, so a new schedule is never unparseable.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// The instant up to which the schedule has been processed at the edge. Null = not processed there.
    /// </summary>
    public DateTime? EdgeProcessedUntil { get; set; }
}
