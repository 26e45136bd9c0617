/*
 * Schedule entry kinds: repeating Weekly (0) or one-off Once (1).
 */
namespace Cyrerix.Models;

public enum ScheduleEntryKind
{
    Weekly = 0,
    Once = 1,
}
