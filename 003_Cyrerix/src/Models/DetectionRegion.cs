namespace Cyrerix.Models;

/// <summary>A point on a rule's camera image, each axis running <c>0</c> (left/top) to <c>1</c> (right/bottom).</summary>
public sealed record DetectionPoint(double X, double Y);

/// <summary>
/// A named polygon on a camera's image that a <see cref="DetectionSpec"/> restricts its
/// detections to.
///
/// <para>The corners are in image frame, each axis running 0 (left/top) to 1
/// (right/bottom) so the same drawing holds whatever resolution the analytic happens to report
/// its frame in.</para>
/// </summary>
public sealed class DetectionRegion
{
    /// <summary>
    /// Checked by DetectionSpec.Validate: non-empty after trimming, at most 40 characters, unique
    /// ignoring case within a spec.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Validate requires 3 to 32 corners, each finite and within 0–1.
    /// </summary>
    public List<DetectionPoint> Points { get; set; } = new();
}
