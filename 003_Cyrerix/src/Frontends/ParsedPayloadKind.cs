/*
 * Parsed payload kinds: sensor reading, person event, camera image or raw.
 */
namespace Cyrerix.Frontends;

public enum ParsedPayloadKind
{
    SensorReading = 0,
    PersonEvent = 1,
    CameraImage = 2,
    Raw = 3,
}
