/*
 * Values reported through IClipTap.Outcome, from Running (0) to Cancelled (4).
 */
namespace Cyrerix.Edge;

public enum ClipTapOutcome
{
    Running = 0,
    Complete = 1,
    Truncated = 2,
    Overflow = 3,
    Cancelled = 4,
}
