namespace Cyrerix.Services;

/// <summary>
/// Sensor ingest errors: WrongSensorType (0) or FieldTooLong (1).
/// </summary>
public enum SensorIngestError
{
    WrongSensorType = 0,
    FieldTooLong = 1,
}
