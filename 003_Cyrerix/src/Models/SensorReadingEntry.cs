/*
 * A flat reading row: the sensor's id, name and type sit beside the timestamp, value, unit and
 * image flag as plain fields, with no Sensor navigation.
 */
namespace Cyrerix.Models;

public class SensorReadingEntry
{
    public int Id { get; set; }

    public DateTime Timestamp { get; set; }

    // Sensor info
    public int SensorId { get; set; }
    public string SensorName { get; set; } = "";
    public SensorType SensorType { get; set; }

    // Reading data
    public double Value { get; set; }
    public string Unit { get; set; } = "";
    public bool IsImage { get; set; }
}
