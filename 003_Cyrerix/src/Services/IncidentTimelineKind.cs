namespace Cyrerix.Services;

/// <summary>
/// Incident timeline entry kinds: Created, Event, Note or Resolution.
/// </summary>
public enum IncidentTimelineKind
{
    Created = 0,
    Event = 1,
    Note = 2,
    Resolution = 3,
}
