/*
 * Clip states that match the first four ClipView members by name and number.
 */
namespace Cyrerix.Models;

public enum ClipStatus
{
    Recording = 0,
    Ready = 1,
    Failed = 2,
    Unavailable = 3,
}
