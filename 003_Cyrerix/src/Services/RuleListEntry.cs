using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// A row of the rules list.
/// </summary>
public class RuleListEntry
{
    /// <summary>
    /// Null-forgiving defaults: both references must be set before the row is used.
    /// </summary>
    public Rule Rule { get; set; } = null!;
    public string SiteName { get; set; } = null!;
    public DateTime? LastFiredAt { get; set; }
    public int OngoingIncidents { get; set; }
    public int IncidentsLast24h { get; set; }
    public bool NeedsAttention { get; set; }
}
