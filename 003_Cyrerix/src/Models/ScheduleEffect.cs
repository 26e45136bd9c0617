/*
 * Schedule effects: Include (0) or Exclude (1).
 */
namespace Cyrerix.Models;

public enum ScheduleEffect
{
    Include = 0,
    Exclude = 1,
}
