using System.Globalization;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared;

// How one clip is displayed, independent of Razor so it is testable.
public static class ClipDisplay
{
    // The message for a clip that could not be loaded.
    public const string LoadFailedText = "The clip could not be loaded";

    /// <summary>
    /// A null clip maps to Missing; a status outside the three known ones maps to Unavailable.
    /// </summary>
    public static ClipView ViewOf(CameraClip? clip) => clip?.Status switch
    {
        null => ClipView.Missing,
        ClipStatus.Recording => ClipView.Recording,
        ClipStatus.Ready => ClipView.Ready,
        ClipStatus.Failed => ClipView.Failed,
        _ => ClipView.Unavailable,
    };

    public static bool IsBusy(ClipView view) => view == ClipView.Recording;

    // One text for each state.
    public static string Text(ClipView view) => view switch
    {
        ClipView.Recording => "Recording clip…",
        ClipView.Ready => "Video clip",
        ClipView.Failed => "The clip could not be recorded",
        ClipView.Unavailable => "No clip",
        _ => "This clip is no longer stored",
    };

    public static string Icon(ClipView view) => view switch
    {
        ClipView.Recording => "bi-hourglass-split",
        ClipView.Ready => "bi-film",
        ClipView.Failed => "bi-exclamation-triangle",
        ClipView.Unavailable => "bi-camera-video-off",
        _ => "bi-archive",
    };

    // Why there is no playable clip, with the capture error appended where
    // one was recorded.
    public static string Message(CameraClip? clip)
    {
        var view = ViewOf(clip);
        var text = Text(view);
        // The note is added only for Failed and Unavailable, and only if it has non-blank text,
        // trimmed: "No clip: camera offline".
        return view is ClipView.Failed or ClipView.Unavailable && clip?.Note is { } note && !string.IsNullOrWhiteSpace(note)
            ? $"{text}: {note.Trim()}" : text;
    }

    // Whether the codec is H.265, which many browsers cannot play.
    public static bool IsHevc(string? codec) =>
        codec is not null && (codec.Equals("hevc", StringComparison.OrdinalIgnoreCase)
            || codec.Equals("h265", StringComparison.OrdinalIgnoreCase));

    public static string PlaybackHint(string? codec) => IsHevc(codec)
        ? "This browser cannot play H.265 video; download the clip instead."
        : "This browser cannot play the clip; download it instead.";

    // How long clips are kept, phrased for the card and the camera page.
    public static string RetentionText(int clipDays, bool sizeCapped)
    {
        // Zero or a negative day count means no time limit.
        var time = clipDays > 0 ? $"clips are deleted after {Days(clipDays)}" : "clips are kept until the camera is deleted";
        var size = sizeCapped ? ", or sooner when the server's clip storage is full" : null;
        // With no time limit but a size cap, only the size rule is stated; with neither, the time
        // text stands alone since size is null.
        return clipDays <= 0 && size is not null ? "the oldest clips are deleted when the server's clip storage is full" : time + size;
    }

    private static string Days(int days) => days == 1 ? "1 day" : $"{days} days";

    // The button's tooltip, with the size alongside when it is recorded.
    public static string DownloadText(long sizeBytes) => sizeBytes > 0
        ? $"Download clip ({Size(sizeBytes)})" : "Download clip";

    // Binary units (KB = 1,024 B).
    public static string Size(long bytes)
    {
        var c = CultureInfo.InvariantCulture;
        // One decimal for GB and MB, none for KB: 1,572,864 gives "1.5 MB", 1,536 gives "2 KB",
        // 1,023 gives "1023 bytes".
        return bytes >= 1_073_741_824 ? (bytes / 1_073_741_824.0).ToString("0.0", c) + " GB"
            : bytes >= 1_048_576 ? (bytes / 1_048_576.0).ToString("0.0", c) + " MB"
            : bytes >= 1024 ? (bytes / 1024.0).ToString("0", c) + " KB"
            : $"{bytes} bytes";
    }
}
