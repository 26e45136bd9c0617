namespace Cyrerix.Edge;

/// <summary>
/// How the station records clip rings for the cameras that opt in, and the ceilings it applies to what a
/// camera's clip configuration asks for.
/// </summary>
public sealed record EdgeClipOptions
{
    /// <summary>Record clips at all - the off switch.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Disk to keep a ring on, per camera.</summary>
    public int MaxRingMegabytes { get; init; } = 24;

    /// <summary>Memory a camera's buffer may take, next to <see cref="MaxRingMegabytes"/>.</summary>
    public int MaxBufferMegabytes { get; init; } = 32;

    /// <summary>Pre-roll a configuration may ask for - a longer one is tied back down.</summary>
    public int MaxRingSeconds { get; init; } = 60;

    /// <summary>Clip uploads the station runs at once.</summary>
    public int MaxConcurrentUploads { get; init; } = 2;

    /// <summary>The ring options for one camera, or null when <see cref="Enabled"/> is off or the camera has no
    /// clip configuration. The ring length is capped at <see cref="MaxRingSeconds"/> and a clip is held to 30..600 seconds.</summary>
    public Camera.ClipRingOptions? Ring(EdgeClipConfig? config)
    {
        // The configuration's values are bounded here. For example, RingSeconds 120 with
        // MaxRingSeconds 60 gives a 60-second ring, and MaxClipSeconds 5 gives a 30-second clip. A
        // negative ceiling counts as 0. Megabyte limits below 1 count as 1, so 24 becomes
        // 25,165,824 bytes; the long multiplication keeps large settings from overflowing int.
        if (!Enabled || config is null) return null;
        return new Camera.ClipRingOptions(
            TimeSpan.FromSeconds(Math.Clamp(config.RingSeconds, 0, Math.Max(0, MaxRingSeconds))),
            Math.Max(1, MaxRingMegabytes) * 1024L * 1024L,
            TimeSpan.FromSeconds(Math.Clamp(config.MaxClipSeconds, 30, 600)),
            Math.Max(1, MaxBufferMegabytes) * 1024L * 1024L);
    }
}
