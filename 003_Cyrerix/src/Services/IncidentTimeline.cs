using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// One step on the unified timeline. A value, so merging and ordering it allocates tuples rather
/// than a wrapper class per entry.
/// </summary>
/// <param name="Index">Position within the list <see cref="Kind"/> addresses.</param>
public readonly record struct IncidentTimelineEntry(IncidentTimelineKind Kind, DateTime At, int Index);

/// <summary>
/// Merges an incident's events, notes and resolutions into one chronological narrative.
///
/// Pure and in-memory, like <see cref="IncidentNoteThreads"/>: the page has already paid for the
/// reads, and rendering wants an ordered list rather than three sequences expected to agree.
///
/// On ties the order is creation, then events, notes, resolutions — the sort is stable and the
/// entries are added in that order.
/// </summary>
public static class IncidentTimeline
{
	public static List<IncidentTimelineEntry> Merge(
		DateTime triggeredAt,
		IReadOnlyList<NormalizedEvent> events,
		IncidentNoteThreads notes)
	{
		// Sized exactly for the created entry plus every event, free-standing note and resolution,
		// so the list never grows.
		var entries = new List<IncidentTimelineEntry>(1 + events.Count + notes.Unanchored.Count + notes.Resolutions.Count)
		{
			new(IncidentTimelineKind.Created, triggeredAt, 0),
		};
		for (var i = 0; i < events.Count; i++)
			entries.Add(new(IncidentTimelineKind.Event, events[i].Timestamp, i));
		for (var i = 0; i < notes.Unanchored.Count; i++)
			entries.Add(new(IncidentTimelineKind.Note, notes.Unanchored[i].CreatedAt, i));
		for (var i = 0; i < notes.Resolutions.Count; i++)
			entries.Add(new(IncidentTimelineKind.Resolution, notes.Resolutions[i].CreatedAt, i));

		// OrderBy is stable, so equal timestamps keep the insertion order: creation, events,
		// notes, resolutions.
		return entries.OrderBy(e => e.At).ToList();
	}
}
