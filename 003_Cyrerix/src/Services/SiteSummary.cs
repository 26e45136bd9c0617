namespace Cyrerix.Services;

/// <summary>
/// A readout of a site in the portal, without loading all its sensors.
/// </summary>
public sealed class SiteSummary
{
    /// <summary>
    /// Sensor counts are filled in by the query, so the site's sensors need not be loaded; LastSeen
    /// is null when no sensor has reported.
    /// </summary>
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public int SensorCount { get; init; }
    public int OnlineSensors { get; init; }
    public int ProblemSensors { get; init; }
    public int UnknownSensors { get; init; }
    public DateTime? LastSeen { get; init; }
}
