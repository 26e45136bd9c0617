/*
 * Runs ffmpeg on a captured MPEG-TS file and writes an MP4 holding only the first video stream,
 * copied without re-encoding, with its index moved to the front. It then reads the video codec and
 * duration from what ffmpeg printed to stderr about its input. A failed run returns a failed
 * RemuxResult that carries the last line ffmpeg wrote.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Cyrerix.Edge;

namespace Cyrerix.Services.Clips;

/// <summary>
/// Turns a captured MPEG-TS into an MP4 a browser plays, with ffmpeg: the video is copied, not
/// encoded again, and the index is put first so playback can start before the download ends.
/// </summary>
public sealed partial class FfmpegClipRemuxer(ILogger<FfmpegClipRemuxer> log) : IClipRemuxer
{
    public async Task<RemuxResult> RemuxAsync(string inputTs, string outputMp4, CancellationToken ct = default)
    {
        var ffmpeg = await FfmpegExtractor.EnsureExtractedAsync(log);
        var info = new ProcessStartInfo(ffmpeg)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Each argument goes in separately, so paths with spaces need no quoting. "-map 0:v:0"
        // drops audio and any other streams, and "-y" overwrites an existing output file.
        foreach (var argument in new[]
                 {
                     "-hide_banner", "-nostdin", "-nostats", "-y",
                     "-i", inputTs,
                     "-map", "0:v:0", "-c", "copy", "-movflags", "+faststart",
                     "-f", "mp4", outputMp4,
                 })
            info.ArgumentList.Add(argument);

        using var process = Process.Start(info);
        if (process is null)
            return new RemuxResult(false, "", null, "ffmpeg could not be started.");

        string errors;
        try
        {
            // Stdout is drained at the same time as stderr is read, so neither pipe can fill up
            // and stall ffmpeg.
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            errors = await process.StandardError.ReadToEndAsync(ct);
            await stdout;
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the whole process tree is killed before the exception is rethrown.
            // If the process has already exited, the InvalidOperationException is ignored.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }

        if (process.ExitCode != 0)
        {
            // The last non-blank stderr line is normally ffmpeg's own error message.
            var last = errors.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .LastOrDefault() ?? "";
            return new RemuxResult(false, "", null, $"ffmpeg exited with code {process.ExitCode}: {last}");
        }

        var codec = VideoCodec().Match(errors) is { Success: true } c ? c.Groups[1].Value : "";
        // For example, "Duration: 00:00:12.48" gives 12480 ms. If there is no match or the time
        // does not parse, the duration is null.
        int? durationMs = Duration().Match(errors) is { Success: true } d
            && TimeSpan.TryParse(d.Groups[1].Value, CultureInfo.InvariantCulture, out var duration)
                ? (int)duration.TotalMilliseconds
                : null;
        return new RemuxResult(true, codec, durationMs, "");
    }

    // ffmpeg describes its input on stderr: "Duration: 00:00:12.48, ..." and "Stream #0:0[0x100]: Video: h264 (High) ...".
    [GeneratedRegex(@"Video: (\w+)")]
    private static partial Regex VideoCodec();

    [GeneratedRegex(@"Duration: (\d+:\d{2}:\d{2}(?:\.\d+)?)")]
    private static partial Regex Duration();
}
