/*
 * Holds the shapes that incident lists, incident detail pages and the dashboard read.
 * IncidentListEntry.From turns an Incident and a source name supplied by the caller into a flat
 * row. IncidentDetailModel adds the event timeline, the notes and a readable label for who
 * resolved the incident. ResolvedByLabel checks the three exact system values first and the "user"
 * prefix after them, returns an empty string for null or empty, and shows any other stored value
 * unchanged.
 */
using System.ComponentModel.DataAnnotations;
using Cyrerix.Models;

namespace Cyrerix.Services;

public class IncidentListEntry
{
    public int Id { get; set; }
    public bool IsPersonIncident { get; set; }
    public string SourceName { get; set; } = string.Empty;
    public int? SourceId { get; set; }
    public string RuleName { get; set; } = string.Empty;
    public DateTime TriggeredAt { get; set; }
    public IncidentSeverity Severity { get; set; }
    public IncidentConfidence Confidence { get; set; }
    public IncidentStatus Status { get; set; }
    public bool IsRead { get; set; }
    public DateTime? ResolvedAt { get; set; }

    /// <summary>
    /// An incident counts as a person incident whenever PersonId is set, and SourceId prefers
    /// PersonId over SiteId. For example, PersonId 5 with SiteId 3 gives SourceId 5 and
    /// IsPersonIncident true. PersonId null with SiteId 3 gives SourceId 3 and false. When both are
    /// null, SourceId is null and the row is shown as a site incident.
    /// </summary>
    public static IncidentListEntry From(Incident i, string sourceName) => new()
    {
        Id = i.Id,
        IsPersonIncident = i.PersonId != null,
        SourceId = i.PersonId ?? i.SiteId,
        SourceName = sourceName,
        RuleName = i.RuleName,
        TriggeredAt = i.TriggeredAt,
        Severity = i.Severity,
        Confidence = i.Confidence,
        Status = i.Status,
        IsRead = i.IsRead,
        ResolvedAt = i.ResolvedAt,
    };
}

public class IncidentDetailModel
{
    public int Id { get; set; }
    public bool IsPersonIncident { get; set; }
    public int? SourceId { get; set; }
    public string SourceName { get; set; } = string.Empty;
    public string? SensorName { get; set; }
    public string RuleName { get; set; } = string.Empty;
    public string EventDomain { get; set; } = string.Empty;
    public int EventCount { get; set; }
    public double? TriggerValue { get; set; }
    public string? TriggerUnit { get; set; }
    public DateTime TriggeredAt { get; set; }
    public DateTime LastEventAt { get; set; }
    public DateTime? ResolvedAt { get; set; }
    public string? ResolvedBy { get; set; }
    public string? Title { get; set; }
    public IncidentSeverity Severity { get; set; }
    public IncidentConfidence Confidence { get; set; }
    public IncidentStatus Status { get; set; }
    public string? ExternalReference { get; set; }
    /// <summary>
    /// Starts at 1, so a model whose builder never sets it still reports a single source.
    /// </summary>
    public int DistinctSourceCount { get; set; } = 1;

    /// <summary>
    /// Who closed the incident, as the badge shows it. The stored value distinguishes an operator from
    /// the system and the reason for an automatic close, which the page writes out; the machine-readable
    /// value stays in <see cref="ResolvedBy"/>.
    /// </summary>
    public string ResolvedByLabel => ResolvedBy switch
    {
        "system:restore" => "automatically \u2014 source restored",
        "system:timeout" => "automatically \u2014 no new events",
        "system:rule" => "automatically \u2014 by a rule",
        { Length: 0 } or null => "",
        _ when ResolvedBy.StartsWith("user", StringComparison.Ordinal) => "by an operator",
        _ => ResolvedBy,
    };

    /// <summary>
    /// Timeline and Notes start as empty lists, not null, so the page can loop over them without
    /// checks.
    /// </summary>
    public List<NormalizedEvent> Timeline { get; set; } = [];
    public List<IncidentNote> Notes { get; set; } = [];
}

public class DashboardStats
{
    public int TotalSites { get; set; }
    public int TotalSensors { get; set; }
    public int OnlineSensors { get; set; }
    public int OfflineSensors { get; set; }
    public int TotalPersons { get; set; }
    public int PersonsOnline { get; set; }
    public int PersonsWithAlarm { get; set; }
    public int ActiveSiteIncidents { get; set; }
    public int ActivePersonIncidents { get; set; }
    public DateTime? LastIncidentAt { get; set; }
}
