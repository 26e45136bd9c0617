namespace Cyrerix.Models;

/// <summary>
/// When a rule fires on a detection, whether to record video from the camera and how much.
///
/// <para>Each clip holds <see cref="PreRollSeconds"/> seconds before the moment plus
/// <see cref="PostRollSeconds"/> after.</para>
/// </summary>
public sealed class ClipSpec
{
    /// <summary>
    /// Validate allows 0 to this many seconds before the moment.
    /// </summary>
    public const int MaxPreRollSeconds = 30;
    public const int MinPostRollSeconds = 5;
    public const int MaxPostRollSeconds = 300;

    public bool Enabled { get; set; }

    /// <summary>
    /// Default clip is 5 + 15 = 20 seconds of video.
    /// </summary>
    public int PreRollSeconds { get; set; } = 5;

    public int PostRollSeconds { get; set; } = 15;
}
