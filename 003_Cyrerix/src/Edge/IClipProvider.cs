/*
 * Contract for applying clip ring options and opening an IClipTap from lead and until spans.
 */
using Cyrerix.Edge.Camera;

namespace Cyrerix.Edge;

public interface IClipProvider
{
    Task ApplyClipConfigAsync(ClipRingOptions options);

    IClipTap OpenClip(TimeSpan lead, TimeSpan until);
}
