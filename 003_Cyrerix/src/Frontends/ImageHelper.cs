using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

namespace Cyrerix.Frontends;

/// <summary>
/// Image decode/identify/resize/re-encode for the backend, on ImageSharp.
/// </summary>
internal static class ImageHelper
{
    /// <summary>Largest decoded image we'll accept, in bytes.</summary>
    public const int MaxBytes = 10 * 1024 * 1024;

    /// <summary>Largest decoded image we'll accept, in pixels — a 10 MB file can decode to a huge bitmap.</summary>
    public const long MaxPixels = 24_000_000;

    const int MaxWidth   = 1920;
    const int JpegQuality = 85;

    // Decode limits: metadata skipped (a JPEG is one frame); the pixel cap is checked against the header before the full decode.
    // A process-wide gate bounds concurrent decodes at the core count.
    static readonly Configuration Decoder = SkipJpegMetadata(Configuration.Default.Clone());
    /// <summary>
    /// Initial and maximum count are equal, so an extra Release would throw instead of widening the
    /// gate.
    /// </summary>
    static readonly SemaphoreSlim DecodeGate = new(Environment.ProcessorCount, Environment.ProcessorCount);

    /// <summary>
    /// Parse the image, validate it is a JPEG within size/pixel limits, and return its dimensions.
    /// </summary>
    public static (int Width, int Height) Identify(byte[] bytes)
    {
        if (bytes.Length > MaxBytes)
            throw new InvalidOperationException($"Image exceeds the maximum allowed size of {MaxBytes / (1024 * 1024)} MB.");

        // Identify reads only the header, so format and pixel checks run before any full bitmap is
        // allocated.
        var info = Image.Identify(Decoder, bytes, out var format); // throws InvalidImageContentException on undecodable content
        if (info is null || format is not JpegFormat)
            throw new InvalidOperationException("Snapshots must be JPEG images.");
        // Widened to long before multiplying so large header dimensions cannot overflow int;
        // 6000×4000 is exactly 24,000,000 and passes.
        if ((long)info.Width * info.Height > MaxPixels)
            throw new InvalidOperationException($"Image dimensions {info.Width}×{info.Height} exceed the maximum of {MaxPixels / 1_000_000} megapixels.");
        return (info.Width, info.Height);
    }

    /// <summary>
    /// Decode, downscale (max 1920px wide, aspect preserved, never upscaled) and re-encode as JPEG at quality 85,
    /// under the process-wide decode gate. Returns the re-encoded bytes and the output dimensions.
    /// </summary>
    public static async Task<(byte[] Jpeg, int Width, int Height)> ResizeAndEncodeAsync(byte[] bytes, CancellationToken ct = default)
    {
        // Waits before the try so a cancelled wait never releases a slot it did not take.
        await DecodeGate.WaitAsync(ct);
        try { return ResizeAndEncode(bytes); }
        finally { DecodeGate.Release(); }
    }

    public static (byte[] Jpeg, int Width, int Height) ResizeAndEncode(byte[] bytes)
    {
        if (bytes.Length > MaxBytes)
            throw new InvalidOperationException($"Image exceeds the maximum allowed size of {MaxBytes / (1024 * 1024)} MB.");

        // Checked again here because this path can be reached without Identify; unlike Identify it
        // does not reject non-JPEG formats.
        var info = Image.Identify(Decoder, bytes, out _) ?? throw new InvalidOperationException("The image format is not recognised.");
        if ((long)info.Width * info.Height > MaxPixels)
            throw new InvalidOperationException($"Image dimensions {info.Width}×{info.Height} exceed the maximum of {MaxPixels / 1_000_000} megapixels.");

        using var image = Image.Load(Decoder, bytes);

        // Only wider images shrink; a 3840×2160 input becomes 1920×1080, while 1280×720 is left as
        // is.
        if (image.Width > MaxWidth)
            image.Mutate(x => x.Resize(MaxWidth, 0)); // height 0 = scale to preserve aspect ratio

        // Read after the resize so the returned size matches the encoded bytes.
        var outW = image.Width;
        var outH = image.Height;

        using var ms = new MemoryStream();
        image.Save(ms, new JpegEncoder { Quality = JpegQuality });
        return (ms.ToArray(), outW, outH);
    }

    static Configuration SkipJpegMetadata(Configuration config)
    {
        config.ImageFormatsManager.SetDecoder(JpegFormat.Instance, new JpegDecoder { IgnoreMetadata = true });
        return config;
    }
}
