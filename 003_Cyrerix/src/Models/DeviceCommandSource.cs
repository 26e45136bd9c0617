/*
 * Origins of a device command: User (0), Rule (1) or Revert (2).
 */
namespace Cyrerix.Models;

public enum DeviceCommandSource
{
    User = 0,
    Rule = 1,
    Revert = 2,
}
