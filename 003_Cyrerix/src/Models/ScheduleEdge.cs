/*
 * Schedule boundary markers: Start (0) and End (1).
 */
namespace Cyrerix.Models;

public enum ScheduleEdge
{
    Start = 0,
    End = 1,
}
