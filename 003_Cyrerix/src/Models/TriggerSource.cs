/*
 * Trigger origins, where Sensor is 0 here but 1 in TriggerKind.
 */
namespace Cyrerix.Models;

public enum TriggerSource
{
    Sensor = 0,
    Person = 1,
    Panel = 2,
    Schedule = 3,
    Arming = 4,
}
