/*
 * How a clip upload ended: Complete, Truncated or TooLarge.
 */
namespace Cyrerix.Services.Clips;

public enum ClipUploadEnd
{
    Complete = 0,
    Truncated = 1,
    TooLarge = 2,
}
