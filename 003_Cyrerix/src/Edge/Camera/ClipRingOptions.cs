namespace Cyrerix.Edge.Camera;

/// <summary>
///     How much camera history the clipper keeps, and the wall-clock ceiling on any one
///     clip, which also bounds a tap's cache.
/// </summary>
public sealed record ClipRingOptions(
    TimeSpan Window,
    long MaxBytes,
    TimeSpan MaxClip,
    long MaxTapBytes);
