/*
 * Trigger kinds: the five TriggerSource names plus Any and Condition, numbered differently.
 */
namespace Cyrerix.Models;

public enum TriggerKind
{
    Any = 0,
    Sensor = 1,
    Person = 2,
    Panel = 3,
    Schedule = 4,
    Condition = 5,
    Arming = 6,
}
