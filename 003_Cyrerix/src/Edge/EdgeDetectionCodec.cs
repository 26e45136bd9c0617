using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyrerix.Services.Detection;

namespace Cyrerix.Edge;

/// <summary>
/// Codec for snapshot frames that carry detection results (all integers little-endian).
///
///     +0   1   version 6
///     +1   2   header length L, U16
///     +3   L   JSON header (UTF-8), see below
///     +3+L ...  the JPEG
///
/// <c>{"ageMs":1850,"model":"rfdetr-small-person","items":[
///   {"label":"person","classId":1,"score":0.91,"box":[0.62,0.12,0.78,0.64]}
/// ]}</c>
///
/// Everything decoded is bounds-checked: coordinates are image fractions in
/// 0..1 with x1&lt;x2 and y1&lt;y2, scores are 0..1, labels and the model id
/// are short and free of control characters, and there are at most
/// <see cref="MaxItems" />.
/// </summary>
public static class EdgeDetectionCodec
{
    /// <summary>Largest header that is read or written.</summary>
    public const int MaxHeaderBytes = 16 * 1024;

    public const int MaxItems = 100;
    public const int MaxLabelLength = 64;
    public const int MaxModelIdLength = 64;
    public const int MaxAgeMs = 600_000;

    private const int LengthBytes = 2;

    private static readonly JsonSerializerOptions Json = new()
    {
        MaxDepth = 8,
        NumberHandling = JsonNumberHandling.Strict,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
    };

    /// <summary>Frames the JPEG with its detection state; <paramref name="jpeg" /> must be a JPEG.</summary>
    public static byte[] Frame(EdgeDetectionHeader header, ReadOnlySpan<byte> jpeg)
    {
        if (!IsJpeg(jpeg))
            throw new ArgumentException("The snapshot is not a JPEG.", nameof(jpeg));

        var headerBytes = SerializeHeader(header);

        // Version byte, then the U16 length, then the header and the JPEG; Encode strips index 0,
        // so TryDecode reads the length at offset 0.
        var frame = new byte[1 + LengthBytes + headerBytes.Length + jpeg.Length];
        frame[0] = 6;
        // The cast cannot truncate: SerializeHeader keeps the header at or below MaxHeaderBytes,
        // well under 65535.
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(1), (ushort)headerBytes.Length);
        headerBytes.CopyTo(frame.AsSpan(1 + LengthBytes));
        jpeg.CopyTo(frame.AsSpan(1 + LengthBytes + headerBytes.Length));
        return frame;
    }

    /// <summary>
    /// The frame without its version byte: the length-prefixed JSON header
    /// followed by the JPEG. See <see cref="Frame" />.
    /// </summary>
    public static byte[] Encode(EdgeDetectionHeader header, ReadOnlySpan<byte> jpeg)
        => Frame(header, jpeg)[1..];

    /// <summary>
    /// Parses a payload without its version byte. A payload that is a plain
    /// JPEG is returned whole as the JPEG, with no header; any other is
    /// required to carry a valid JSON header and a JPEG after it.
    ///
    /// <paramref name="jpeg" /> is set whenever a JPEG was found, also when the
    /// header is refused.
    /// </summary>
    public static bool TryDecode(ReadOnlyMemory<byte> payload, [NotNullWhen(true)] out EdgeDetectionHeader? header,
        out ReadOnlyMemory<byte> jpeg, [NotNullWhen(false)] out string? error)
    {
        header = null;
        jpeg = default;

        var span = payload.Span;
        // A plain JPEG is told apart by its first two bytes; a header length whose low byte is
        // 0xFF and high byte 0xD8 would read as a JPEG, but such a length exceeds MaxHeaderBytes
        // anyway.
        if (IsJpeg(span))
        {
            jpeg = payload;
            error = "the payload has no detection header";
            return false;
        }

        // Version 6: U16 LE header length, the header, then the JPEG after it.
        if (span.Length < LengthBytes)
        {
            error = "the payload is too short for a header length";
            return false;
        }

        var length = BinaryPrimitives.ReadUInt16LittleEndian(span);
        // Both sides are int, so a length of up to 65535 cannot overflow; a length equal to the
        // rest leaves an empty image, which fails the JPEG check below.
        if (LengthBytes + length > span.Length)
        {
            error = $"the header length ({length} bytes) runs past the end of the payload";
            return false;
        }

        var image = payload.Slice(LengthBytes + length);
        if (!IsJpeg(image.Span))
        {
            error = "no JPEG follows the header";
            return false;
        }

        // Set before the header checks so a caller can still use the image when the header is
        // refused.
        jpeg = image;
        if (length == 0)
        {
            error = "the header is empty";
            return false;
        }
        if (length > MaxHeaderBytes)
        {
            error = $"the header is larger than {MaxHeaderBytes} bytes";
            return false;
        }

        WireHeader? wire;
        try
        {
            wire = JsonSerializer.Deserialize<WireHeader>(span.Slice(LengthBytes, length), Json);
        }
        catch (JsonException ex)
        {
            error = "the header is not valid JSON (" + ex.Message + ")";
            return false;
        }
        if (wire is null)
        {
            error = "the header is null";
            return false;
        }

        // AgeMs is a long on the wire so an oversized value is refused here instead of failing
        // deserialisation; the cast below is then in range.
        if (wire.AgeMs is < 0 or > MaxAgeMs)
        {
            error = $"ageMs {wire.AgeMs} is outside 0..{MaxAgeMs}";
            return false;
        }

        // A missing model is accepted and becomes the empty string; only length and control
        // characters are checked.
        var model = wire.Model ?? "";
        if (model.Length > MaxModelIdLength || HasControlChars(model))
        {
            error = "the model id is too long or contains control characters";
            return false;
        }

        if (wire.Items is null)
        {
            error = "the header has no items array";
            return false;
        }
        if (wire.Items.Count > MaxItems)
        {
            error = $"the header has {wire.Items.Count} items (at most {MaxItems})";
            return false;
        }

        var items = new List<Detection>(wire.Items.Count);
        for (var i = 0; i < wire.Items.Count; i++)
        {
            if (!TryReadItem(wire.Items[i], out var item, out var itemError))
            {
                error = $"item {i}: {itemError}";
                return false;
            }
            // TryReadItem returned true, so item is non-null.
            items.Add(item!);
        }

        header = new EdgeDetectionHeader((int)wire.AgeMs, model, items);
        error = null;
        return true;
    }

    private static bool TryReadItem(WireItem? w, [NotNullWhen(true)] out Detection? item, [NotNullWhen(false)] out string? error)
    {
        item = null;
        if (w is null)
        {
            error = "null";
            return false;
        }

        if (string.IsNullOrEmpty(w.Label) || w.Label.Length > MaxLabelLength || HasControlChars(w.Label))
        {
            error = "missing or invalid label";
            return false;
        }
        if (w.ClassId < 0)
        {
            error = "negative class id";
            return false;
        }
        // Strict number handling rejects quoted numbers and NaN literals, but the finite check
        // still guards values parsed as double.
        if (!double.IsFinite(w.Score) || w.Score is < 0 or > 1)
        {
            error = "score outside 0..1";
            return false;
        }

        if (w.Box is null || w.Box.Length != 4)
        {
            error = "box needs four numbers";
            return false;
        }
        // Validated after narrowing to float, because the Detection keeps floats; a double just
        // above 1 that rounds to 1.0f passes.
        float x1 = (float)w.Box[0], y1 = (float)w.Box[1], x2 = (float)w.Box[2], y2 = (float)w.Box[3];
        if (!IsValidBox(x1, y1, x2, y2))
        {
            error = "box outside the image or empty";
            return false;
        }

        item = new Detection(w.Label, w.ClassId, (float)w.Score, x1, y1, x2, y2);
        error = null;
        return true;
    }

    private static byte[] SerializeHeader(EdgeDetectionHeader header)
    {
        var items = new List<WireItem>(Math.Min(header.Items.Count, MaxItems));
        // Sorted by score first so both the MaxItems cut and the halving below drop the weakest
        // detections.
        foreach (var d in header.Items.OrderByDescending(d => d.Score))
        {
            if (items.Count == MaxItems)
                break;

            var label = Truncate(d.Label, MaxLabelLength);
            // Rounded to four decimals to keep the JSON short, e.g. 0.912345 becomes 0.9123.
            var score = Round(d.Score);
            var box = new[] { Round(d.X1), Round(d.Y1), Round(d.X2), Round(d.Y2) };
            // The same rules TryDecode applies, checked on the rounded values: rounding can
            // collapse a thin box so x1 equals x2, and such items are skipped rather than making
            // the whole frame undecodable.
            if (string.IsNullOrEmpty(label) || HasControlChars(label) || d.ClassId < 0 ||
                !double.IsFinite(score) || score is < 0 or > 1 ||
                !IsValidBox((float)box[0], (float)box[1], (float)box[2], (float)box[3]))
                continue;

            items.Add(new WireItem { Label = label, ClassId = d.ClassId, Score = score, Box = box });
        }

        // Truncated before the control check, and a model with control characters is sent empty
        // rather than refused, so the frame still decodes.
        var model = Truncate(header.ModelId ?? "", MaxModelIdLength);
        var wire = new WireHeader
        {
            AgeMs = Math.Clamp(header.AgeMs, 0, MaxAgeMs),
            Model = HasControlChars(model) ? "" : model,
            Items = items,
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(wire, Json);

        // If it does not fit, drop the lower-scored half of the items (they are
        // sorted by score) until it does, rather than the frame.
        while (bytes.Length > MaxHeaderBytes && items.Count > 0)
        {
            items.RemoveRange(items.Count / 2, items.Count - items.Count / 2);
            bytes = JsonSerializer.SerializeToUtf8Bytes(wire, Json);
        }
        return bytes;
    }

    private static bool IsValidBox(float x1, float y1, float x2, float y2) =>
        float.IsFinite(x1) && float.IsFinite(y1) && float.IsFinite(x2) && float.IsFinite(y2) &&
        x1 >= 0 && y1 >= 0 && x2 <= 1 && y2 <= 1 && x1 < x2 && y1 < y2;

    /// <summary>NaN when the value is not finite, so the item fails validation.</summary>
    private static double Round(float v) => float.IsFinite(v) ? Math.Round(v, 4) : double.NaN;

    private static string Truncate(string? s, int max) => s is null ? "" : s.Length > max ? s[..max] : s;

    private static bool HasControlChars(string s) => s.Any(char.IsControl);

    /// <summary>
    /// Only the start-of-image marker is checked; the rest of the data is not inspected.
    /// </summary>
    private static bool IsJpeg(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xD8;

    private sealed class WireHeader
    {
        [JsonPropertyName("ageMs")]
        public long AgeMs { get; set; }

        [JsonPropertyName("model")]
        public string? Model { get; set; }

        [JsonPropertyName("items")]
        public List<WireItem>? Items { get; set; }
    }

    private sealed class WireItem
    {
        [JsonPropertyName("label")]
        public string? Label { get; set; }

        [JsonPropertyName("classId")]
        public int ClassId { get; set; }

        [JsonPropertyName("score")]
        public double Score { get; set; }

        [JsonPropertyName("box")]
        public double[]? Box { get; set; }
    }
}
