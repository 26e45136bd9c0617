using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// The notes on an incident, arranged for reading: which belong to each event, which are free
/// standing, and the resolutions.
///
/// Built once per render and then queried per event, which is the point — grouping per event would
/// test every note against every event.
/// </summary>
public sealed class IncidentNoteThreads
{
	private readonly Dictionary<int, List<IncidentNote>> _byEvent = new();
	private readonly Dictionary<int, List<IncidentNote>> _replies = new();

	public IncidentNoteThreads(IEnumerable<IncidentNote> notes)
	{
		// Sorted once here, so every list built below is already in writing order without sorting
		// per query.
		var all = notes.OrderBy(n => n.CreatedAt).ToList();
		Count = all.Count;

		var unanchored = new List<IncidentNote>();
		var resolutions = new List<IncidentNote>();

		foreach (var note in all)
		{
			// A reply belongs to its thread whatever else it is — nesting is what a parent says.
			if (note.ParentNoteId is { } parent) Add(_replies, parent, note);

			// A resolution is listed with the resolutions rather than with the free-standing notes.
			if (note.NoteType == IncidentNoteType.Resolution) resolutions.Add(note);
			else if (note.ParentNoteId is null && note.EventId is null) unanchored.Add(note);

			// Only top-level notes attach to an event; a reply on an event appears through its
			// parent's thread, not twice.
			if (note.ParentNoteId is null && note.EventId is { } eventId) Add(_byEvent, eventId, note);
		}

		Unanchored = unanchored;
		Resolutions = resolutions;
	}

	/// <summary>No notes — the common case for a fresh incident.</summary>
	public static IncidentNoteThreads Empty { get; } = new([]);

	public int Count { get; }

	/// <summary>Free-standing notes, in the order they were written.</summary>
	public IReadOnlyList<IncidentNote> Unanchored { get; }

	/// <summary>Every resolution, top-level or replying to something.</summary>
	public IReadOnlyList<IncidentNote> Resolutions { get; }

	/// <summary>
	/// Shared empty list returned for unknown ids, so lookups of events or notes without entries
	/// allocate nothing.
	/// </summary>
	private static readonly IReadOnlyList<IncidentNote> None = [];

	/// <summary>Notes issued against <paramref name="eventId"/>, in the order they were written.</summary>
	public IReadOnlyList<IncidentNote> OnEvent(int eventId)
		=> _byEvent.TryGetValue(eventId, out var notes) ? notes : None;

	/// <summary>Replies to a note, in the order they were written.</summary>
	public IReadOnlyList<IncidentNote> RepliesTo(int noteId)
		=> _replies.TryGetValue(noteId, out var replies) ? replies : None;

	private static void Add(Dictionary<int, List<IncidentNote>> map, int key, IncidentNote note)
	{
		// Creates the bucket on first use of a key.
		if (!map.TryGetValue(key, out var list)) map[key] = list = [];
		list.Add(note);
	}
}
