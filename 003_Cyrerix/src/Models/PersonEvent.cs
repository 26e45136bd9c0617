/*
 * One event of a person, with optional coordinates, linked to its Person by PersonId; Timestamp
 * defaults to UTC now.
 */
namespace Cyrerix.Models;

public class PersonEvent
{
    public int Id { get; set; }
    public int PersonId { get; set; }
    public Person Person { get; set; } = null!;
    public PersonEventType EventType { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
