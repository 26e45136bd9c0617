/*
 * Incident note kinds: an ordinary user note or a resolution.
 */
namespace Cyrerix.Models;

public enum IncidentNoteType
{
    UserNote = 0,
    Resolution = 1,
}
