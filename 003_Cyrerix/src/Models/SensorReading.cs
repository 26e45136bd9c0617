namespace Cyrerix.Models;

public class SensorReading
{
    public int Id { get; set; }

    // Unit and relevant fields captured at time of reading
    // powers history charts, a correct timeline, and immutable data tracking
    public double Value { get; set; }

    /// <summary>
    /// Defaults to UTC now; anything compared against it should also be in UTC.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    public int SensorId { get; set; }

    public Sensor Sensor { get; set; } = null!;

    public double? Latitude { get; set; }

    public double? Longitude { get; set; }

    /// <summary>
    /// Copied per reading, so history keeps the unit in force when the value was recorded, even if
    /// Sensor.Unit changes later.
    /// </summary>
    public string? Unit { get; set; }
}
