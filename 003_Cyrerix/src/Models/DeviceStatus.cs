/*
 * Device states: Discovered (0), Active (1) and Left (2).
 */
namespace Cyrerix.Models;

public enum DeviceStatus
{
    Discovered = 0,
    Active = 1,
    Left = 2,
}
