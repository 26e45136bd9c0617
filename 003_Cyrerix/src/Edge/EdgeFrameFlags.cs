/*
 * Byte bit flags that combine, so Keyframe together with Detections is 5.
 */
namespace Cyrerix.Edge;

[Flags]
public enum EdgeFrameFlags : byte
{
    None = 0,
    Keyframe = 1,
    Snapshot = 2,
    Detections = 4,
}
