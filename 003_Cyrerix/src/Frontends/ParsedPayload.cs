/*
 * Turns a request body and its Content-Type into a ParsedPayload whose Kind marks it as a sensor
 * reading, a person event, a camera image or raw data. Parse picks a decoder from the normalized
 * media type, and an empty type goes to AutoDetect, which sniffs the bytes and hands off to the
 * same JSON, text and image decoders. ParseText can fall back into ParseJson for an embedded
 * object. FromJsonRoot lifts base64 imageData out of the stored body and puts an ImageMarker
 * string in its place. Anything unrecognised becomes Raw, with binary stored as capped base64 by
 * BinaryBody.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Cyrerix.Frontends;

// Frontend-neutral result of decoding a payload.
public record ParsedPayload(
    ParsedPayloadKind Kind,
    double? Value = null,
    string? EventType = null,
    double? Latitude = null,
    double? Longitude = null,
    string? DeviceInfo = null,
    byte[]? ImageBytes = null,
    string ImageMimeType = "image/jpeg",
    string RawBody = "",
    // Optional per-event criticality band + unit (event-only devices, e.g. an Arduino
    // sketch POSTing eventCode 1..4 + unit "kg").
    string? EventCode = null,
    string? Unit = null);

// Pure payload decoding.
public static class PayloadParser
{
    /// <summary>
    /// Cap on raw bytes kept by BinaryBody; 32768 bytes encode to 43692 base64 characters before
    /// the truncation note.
    /// </summary>
    internal const int MaxBinaryBodyBytes = 32768;

    public static ParsedPayload Parse(byte[] data, string contentType)
    {
        // Parameters and case are dropped, so "Application/JSON; charset=utf-8" matches the JSON
        // case; a null or empty header, or one that is only parameters, becomes "" and is sniffed
        // by AutoDetect.
        var mime = Normalize(contentType);
        switch (mime)
        {
            case "application/json":
                return ParseJson(data);
            case "application/x-www-form-urlencoded":
                return ParseForm(data);
        }
        // Any text/ subtype, including text/json, goes through ParseText, which still finds an
        // embedded object.
        if (mime.StartsWith("image/")) return ParseRawImage(data, mime);
        if (mime.StartsWith("text/")) return ParseText(data);
        if (mime == "") return AutoDetect(data);
        return MakeRaw(BinaryBody(data));
    }

    // The raw body as stored: binary becomes base64 with a hard size cap,
    // the stored form of "unknown bytes".
    internal static string BinaryBody(byte[] data)
    {
        // A 40000-byte body keeps only its first 32768 bytes plus a note giving the full length;
        // at or below the cap the whole array is encoded.
        if (data.Length > MaxBinaryBodyBytes)
            return Convert.ToBase64String(data, 0, MaxBinaryBodyBytes)
                   + $"…[truncated: binary payload of {data.Length} bytes, first {MaxBinaryBodyBytes} kept]";
        return Convert.ToBase64String(data);
    }

    /// <summary>
    /// A null decodedBytes means decoding failed, so the marker reports the character count
    /// instead; "AAAA" decodes to 3 bytes and gets the byte form.
    /// </summary>
    internal static string ImageMarker(int base64Chars, int? decodedBytes) =>
        decodedBytes is { } n ? $"<base64 image, {n} bytes>" : $"<invalid base64, {base64Chars} characters>";

    private static ParsedPayload ParseJson(byte[] data)
    {
        // On a JsonException the trimmed text, not the original bytes, becomes the Raw body.
        var text = Encoding.UTF8.GetString(data).Trim();
        try
        {
            using var doc = JsonDocument.Parse(text);
            return FromJsonRoot(doc.RootElement, text);
        }
        catch (JsonException)
        {
            return MakeRaw(text);
        }
    }

    // imageData is hoisted into the image field and replaced by a marker in
    // the stored body -- base64 in the body column makes RawData useless.
    internal static ParsedPayload FromJsonRoot(JsonElement root, string rawBody)
    {
        // Arrays, numbers and other non-object roots stay Raw with the body unchanged.
        if (root.ValueKind != JsonValueKind.Object) return MakeRaw(rawBody);

        byte[]? imageBytes = null;
        if (root.TryGetProperty("imageData", out var img) && img.ValueKind == JsonValueKind.String)
        {
            var b64 = img.GetString()!;
            // Invalid base64 leaves imageBytes null but still rewrites the body with the invalid
            // marker, so the base64 string is not stored either way.
            try { imageBytes = Convert.FromBase64String(b64); } catch (FormatException) { }
            rawBody = WithoutImageData(root,
                ImageMarker(b64.Length, imageBytes is { } b ? b.Length : null));
        }

        string? eventCode = null, unit = null;
        if (root.TryGetProperty("eventCode", out var ec) && ec.ValueKind == JsonValueKind.String)
            eventCode = ec.GetString();
        if (root.TryGetProperty("unit", out var un) && un.ValueKind == JsonValueKind.String)
            unit = un.GetString();

        // eventCode and unit are read up front but only attached to SensorReading results; a value
        // sent as a JSON string is not numeric and falls through.
        if (root.TryGetProperty("value", out var val) && val.ValueKind == JsonValueKind.Number)
            return new ParsedPayload(ParsedPayloadKind.SensorReading, Value: val.GetDouble(),
                ImageBytes: imageBytes, RawBody: rawBody, EventCode: eventCode, Unit: unit);

        // A numeric "value" wins over "eventType": a body with both becomes a SensorReading, and its
        // location and deviceInfo are not read.
        if (root.TryGetProperty("eventType", out var et) && et.ValueKind == JsonValueKind.String)
            return new ParsedPayload(ParsedPayloadKind.PersonEvent, EventType: et.GetString() ?? "Keepalive",
                Latitude: root.TryGetProperty("latitude", out var lat) && lat.ValueKind == JsonValueKind.Number ? lat.GetDouble() : null,
                Longitude: root.TryGetProperty("longitude", out var lon) && lon.ValueKind == JsonValueKind.Number ? lon.GetDouble() : null,
                DeviceInfo: root.TryGetProperty("deviceInfo", out var di) && di.ValueKind == JsonValueKind.String ? di.GetString() : null,
                ImageBytes: imageBytes, RawBody: rawBody);

        // An image with neither value nor eventType becomes a CameraImage whose body is only the
        // byte-count marker, dropping the other properties.
        if (imageBytes is not null)
            return new ParsedPayload(ParsedPayloadKind.CameraImage,
                ImageBytes: imageBytes, RawBody: $"<base64 image, {imageBytes.Length} bytes>");

        return MakeRaw(rawBody);
    }

    private static string WithoutImageData(JsonElement root, string marker)
    {
        using var ms = new MemoryStream();
        // The inner using block disposes, and so flushes, the writer before the stream is read
        // below; relaxed escaping keeps non-ASCII text unescaped.
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }))
        {
            w.WriteStartObject();
            // Properties keep their original order and content except string imageData values,
            // which take the marker.
            foreach (var p in root.EnumerateObject())
            {
                if (p.NameEquals("imageData") && p.Value.ValueKind == JsonValueKind.String)
                    w.WriteString(p.Name, marker);
                else
                    p.WriteTo(w);
            }
            w.WriteEndObject();
        }
        // GetBuffer can be longer than the written data, so only ms.Length bytes are decoded.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    private static ParsedPayload ParseText(byte[] data)
    {
        var text = Encoding.UTF8.GetString(data).Trim();
        // Invariant culture means "12.5" parses but "12,5" does not, whatever the server locale.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var num))
            return new ParsedPayload(ParsedPayloadKind.SensorReading, Value: num, RawBody: text);

        // Arduino clients send JSON as text/plain: salvage an embedded
        // object rather than storing `{"Value":65}` as a device event.
        var s = text.IndexOf('{');
        var e = text.LastIndexOf('}');
        // The first '{' and last '}' bound the slice, so surrounding text is discarded; if the
        // slice is not valid JSON it is stored Raw on its own.
        if (s >= 0 && e > s)
            return ParseJson(Encoding.UTF8.GetBytes(text.Substring(s, e - s + 1)));

        // A short bare token is taken as an event name: "Door" becomes a PersonEvent, while "door
        // open" (space) or "alarm2" (digit) stay Raw.
        if (!text.Contains(' ') && !text.Any(char.IsDigit) && text.Length <= 32)
            return new ParsedPayload(ParsedPayloadKind.PersonEvent, EventType: text, RawBody: text);

        return MakeRaw(text);
    }

    private static ParsedPayload ParseForm(byte[] data)
    {
        var body = Encoding.UTF8.GetString(data);
        var form = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Pairs without '=' are dropped, the split is at the first '=' so "a=b=c" gives value
        // "b=c", and a repeated key keeps its last value.
        foreach (var pair in body.Split('&'))
        {
            var kv = pair.Split('=', 2);
            if (kv.Length == 2)
                form[Uri.UnescapeDataString(kv[0]).ToLowerInvariant()] = Uri.UnescapeDataString(kv[1]);
        }

        // Keys are lowercased, so "Value=21.5&Unit=kg" yields a reading of 21.5 with unit kg; a
        // non-numeric value falls through to the eventtype check.
        if (form.TryGetValue("value", out var v) &&
            double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var num))
            return new ParsedPayload(ParsedPayloadKind.SensorReading, Value: num, RawBody: body,
                EventCode: form.GetValueOrDefault("eventcode"),
                Unit: form.GetValueOrDefault("unit"));

        // Unparseable latitude or longitude become null rather than rejecting the event.
        if (form.TryGetValue("eventtype", out var et))
            return new ParsedPayload(ParsedPayloadKind.PersonEvent, EventType: et,
                Latitude: TryParseDouble(form, "latitude"),
                Longitude: TryParseDouble(form, "longitude"),
                DeviceInfo: form.GetValueOrDefault("deviceinfo"), RawBody: body);

        return MakeRaw(body);
    }

    /// <summary>
    /// The bytes are not checked against the declared type; the body records only type and length.
    /// </summary>
    private static ParsedPayload ParseRawImage(byte[] data, string mimeType) =>
        new(ParsedPayloadKind.CameraImage, ImageBytes: data, ImageMimeType: mimeType,
            RawBody: $"<{mimeType}, {data.Length} bytes>");

    // Wi-Fi/BLE clients post binary bytes with no Content-Type. Sniff before
    // treating anything as text; unknown bytes are kept verbatim as base64.
    private static ParsedPayload AutoDetect(byte[] data)
    {
        if (data.Length == 0) return MakeRaw("");

        // Only the first byte after leading whitespace is inspected: a '{' sends the whole array
        // to ParseJson, anything else ends the scan.
        foreach (var b in data)
        {
            if (b is 9 or 10 or 13 or 32) continue;
            if (b == '{') return ParseJson(data);
            break;
        }

        // The first bytes IsJpeg and IsPng require are both at least 0x80, so those formats never
        // reach ParseText here.
        if (data.All(b => b < 0x80)) return ParseText(data);
        if (IsJpeg(data)) return ParseRawImage(data, "image/jpeg");
        if (IsPng(data)) return ParseRawImage(data, "image/png");

        return MakeRaw(BinaryBody(data));
    }

    private static string Normalize(string? raw) =>
        (raw ?? "").Split(';')[0].Trim().ToLowerInvariant();

    private static ParsedPayload MakeRaw(string body) => new(ParsedPayloadKind.Raw, RawBody: body);

    private static double? TryParseDouble(Dictionary<string, string> d, string key) =>
        d.TryGetValue(key, out var v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            ? n : null;

    private static bool IsJpeg(byte[] b) =>
        b.Length > 2 && b[0] == 0xFF && b[1] == 0xD8;

    private static bool IsPng(byte[] b) =>
        b.Length > 3 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47;
}
