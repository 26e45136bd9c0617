namespace Cyrerix.Services.Clips;

/// <summary>
/// Configuration for the clips feature, bound from the <c>Clips</c> section.
/// </summary>
public sealed class ClipsOptions
{
    /// <summary>Configuration section name.</summary>
    public const string Section = "Clips";

    /// <summary>
    /// Lower safety floor for the ring-buffer window. Practical clips are <see cref="MaxClipSeconds"/>, so the floor
    /// sits below that so a test-only low window stays valid.
    /// </summary>
    public const int MinMaxClipSeconds = 30;

    /// <summary>
    /// Hard upper clamp on the ring-buffer window, applied by <see cref="MaxClip"/> so a hand-edited config can't
    /// exceed it.
    /// </summary>
    public const int MaxMaxClipSeconds = 600;

    /// <summary>Effective clip window, clamped so a bad config can't disable clips or let them run indefinitely.</summary>
    public TimeSpan MaxClip => TimeSpan.FromSeconds(Math.Clamp(MaxClipSeconds, MinMaxClipSeconds, MaxMaxClipSeconds));

    /// <summary>Byte cap on the ring buffer - the real memory bound; the window budgets against it.</summary>
    public long MaxRingBytes => Math.Max(1, MaxRingMegabytes) * 1024L * 1024L;

    /// <summary>Byte cap a single upload body may declare.</summary>
    public long MaxUploadBytes => Math.Max(1, MaxUploadMegabytes) * 1024L * 1024L;

    /// <summary>Total on-disk byte cap across all uploaded clips. <c>0</c> disables the cap.</summary>
    public long MaxTotalBytes => Math.Max(0, MaxTotalGigabytes) * 1024L * 1024L * 1024L;

    /// <summary>Disk free-space floor in bytes. <c>0</c> disables the floor.</summary>
    public long MinFreeBytes => Math.Max(0, MinFreeDiskMegabytes) * 1024L * 1024L;

    /// <summary>Whether the clips feature is enabled.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// On-disk root for stored clips.
    /// </summary>
    public string Path { get; set; } = "clips";

    /// <summary>
    /// Ring-buffer window in seconds; clamped by <see cref="MaxClip"/>.
    /// </summary>
    public int MaxClipSeconds { get; set; } = 120;

    /// <summary>In-memory byte cap on the ring buffer in megabytes - the real memory bound; the window budgets against it. Must be positive.</summary>
    public int MaxRingMegabytes { get; set; } = 64;

    /// <summary>Byte cap in megabytes a single upload body may declare; must be positive.</summary>
    public int MaxUploadMegabytes { get; set; } = 512;

    /// <summary>Total on-disk cap in gigabytes across all uploaded clips. <c>0</c> disables.</summary>
    public int MaxTotalGigabytes { get; set; } = 20;

    /// <summary>Disk free-space floor in megabytes. <c>0</c> disables.</summary>
    public int MinFreeDiskMegabytes { get; set; } = 2048;
}
