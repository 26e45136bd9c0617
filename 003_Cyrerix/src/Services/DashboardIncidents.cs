namespace Cyrerix.Services;

/// <summary>
/// The dashboard's incident strip: the <c>OngoingIncidentBreakdown.GetAsync</c> breakdown, the
/// newest incidents, and the latest <c>StartedAt</c> overall.
/// </summary>
public sealed record DashboardIncidents(
    OngoingIncidentBreakdown Counts,
    List<IncidentListEntry> Recent,
    DateTime? LastIncidentAt);
