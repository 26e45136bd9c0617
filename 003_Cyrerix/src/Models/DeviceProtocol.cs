/*
 * Device protocols: MQTT (0), Zigbee (1) and HTTP (2).
 */
namespace Cyrerix.Models;

public enum DeviceProtocol
{
    Mqtt = 0,
    Zigbee = 1,
    Http = 2,
}
