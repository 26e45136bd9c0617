using System.Buffers;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Frontends;

/// <summary>
/// Ingest API — authenticated sensor and person event pipeline.
///
/// POST /ingest/{token}
///   Content-Type: application/json
///     → sensor reading   { "value": &lt;number&gt;, "eventCode"?: "EVC.003", "unit"?: "°C", "imageData"?: "&lt;base64&gt;" }
///     → person event     { "eventType": "Movement|PanicAlarm|Keepalive", "latitude"?: &lt;number&gt;, "longitude"?: &lt;number&gt;, "deviceInfo"?: "…", "imageData"?: "&lt;base64&gt;" }
///     → image + reading  body contains "imageData" alongside "value" or "eventType" (e.g. door camera with person reading)
///     → unknown          parsed as JSON but no recognised fields — stored as-is
///   Content-Type: text/plain | other
///     → raw payload      stored verbatim as unknown event
///   Content-Type: image/jpeg | image/png | image/webp
///     → camera image     raw image bytes stored as sensor snapshot
///   Content-Type: application/x-sia-dc03 | application/x-contact-id
///     → alarm panel      frame handed to the matching panel decoder
///
/// The token identifies the sensor or person.
/// Device ID is not required — whitelisting by token is sufficient.
/// </summary>
public static class HttpFrontend
{
    // Per-endpoint body ceilings, checked against Content-Length up front.
    internal const long MaxImageBodyBytes = 10 * 1024 * 1024;       // 10 MB — raw image bodies
    /// <summary>
    /// Base64 turns every 3 bytes into 4 characters, rounded up. 10 485 760 bytes gives 3 495 254
    /// groups × 4 = 13 981 016 characters, plus 65 536 for the rest of the JSON, so 14 046 552
    /// bytes. The route-level RequestSizeLimitAttribute uses this largest value, so every content
    /// type can reach ReadBodyAsync.
    /// </summary>
    internal const long MaxJsonBodyBytes  = (MaxImageBodyBytes + 2) / 3 * 4 + 64 * 1024; // base64 of a 10 MB image plus 64 KB of JSON
    internal const long MaxTextBodyBytes  = 256 * 1024;             // 256 KB — raw/silent dispatch payloads
    internal const long MaxPanelBodyBytes = 16 * 1024;              // 16 KB — SIA DC-03 / Contact ID panel frames

    public static void MapIngestEndpoints(this IEndpointRouteBuilder app)
    {
        // ── Ingest API ────────────────────────────────────────────────────────────

        app.MapPost("/ingest/{token:guid}", HandlePost)
            .AllowAnonymous()
            .RequireRateLimiting("ingest-api")
            .WithMetadata(new RequestSizeLimitAttribute(MaxJsonBodyBytes))
            .WithName("PostIngestEvent")
            .WithSummary("Submit a sensor reading, person event, or camera image")
            .WithDescription(
                "The `Content-Type` header controls how the body is parsed — see the API description above for the full dispatch table. " +
                "The JSON body is the most common format; use `value` for sensor readings, `eventType` for person events, and `imageData` for camera images. " +
                "Fields can be combined: e.g. `{\"value\": 1.0, \"imageData\": \"<base64>\"}` stores a reading *with* an attached snapshot. " +
                "Unrecognised payloads are stored as UnknownEvents (useful for debugging new integrations).")
            .WithTags("Ingest")
            .Accepts<IngestJsonRequest>("application/json", "text/plain", "application/x-www-form-urlencoded", "image/jpeg", "image/png", "image/webp",
                "application/x-sia-dc03", "application/x-contact-id")
            .Produces<IngestResponse>()
            .Produces<IngestPersonResponse>()
            .Produces<IngestImageResponse>()
            .Produces<IngestRawAccepted>()
            .Produces<IngestError>(400)
            .Produces<IngestError>(404)
            .Produces<IngestError>(413)
            .Produces(429);

        app.MapGet("/ingest/meta/event-codes/{token:guid}", HandleEventCodesGet)
            .AllowAnonymous()
            .RequireRateLimiting("ingest-api")
            .WithName("GetSensorEventCodes")
            .WithSummary("Get valid event codes for a sensor")
            .WithDescription("Returns the list of valid `eventCode` values that can be submitted alongside a sensor reading for the identified sensor. The list is determined by the sensor's type.")
            .WithTags("Ingest")
            .Produces<SensorEventCodesResponse>()
            .Produces<IngestError>(404);

        app.MapPost("/ingest/{token:guid}/raw", HandleRawPost)
            .AllowAnonymous()
            .RequireRateLimiting("ingest-api")
            .WithMetadata(new RequestSizeLimitAttribute(MaxTextBodyBytes))
            .WithName("PostRawEvent")
            .WithSummary("Submit a raw payload verbatim")
            .WithDescription("Stores the request body exactly as received, without any parsing or classification. The event is recorded as an UnknownEvent and appears in the event log. Useful for debugging or for integrations that manage their own payload format.")
            .WithTags("Ingest")
            .Produces<IngestRawAccepted>()
            .Produces<IngestError>(404)
            .Produces<IngestError>(413);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string NormalizedContentType(string? contentType) =>
        (contentType ?? "").Split(';')[0].Trim().ToLowerInvariant();

    // Content-Type decides the body limit up front so oversized bodies are
    // refused before anything is buffered. JSON may carry a base64 image, so
    // it gets the raw-image ceiling plus encoding overhead; panel frames are
    // genuinely small.
    internal static long BodyLimitFor(string? contentType)
    {
        // Parameters such as "; charset=utf-8" and letter case are dropped first, so "Text/Plain;
        // charset=x" maps to the text ceiling. A missing or empty Content-Type falls through to
        // the JSON ceiling.
        var ct = NormalizedContentType(contentType);
        return ct switch
        {
            "application/x-sia-dc03" or "application/x-contact-id" => MaxPanelBodyBytes,
            "application/x-www-form-urlencoded" => MaxTextBodyBytes,
            _ when ct.StartsWith("text/", StringComparison.Ordinal) => MaxTextBodyBytes,
            _ when ct.StartsWith("image/", StringComparison.Ordinal) => MaxImageBodyBytes,
            _ => MaxJsonBodyBytes
        };
    }

    // Reads the body, aborting as soon as the ceiling is crossed rather than
    // buffering an oversized request to completion. Returns null when oversized.
    // The stream is pre-sized from Content-Length (capped at the limit) and
    // grows on demand for bodies sent without one.
    internal static async Task<byte[]?> ReadBodyAsync(HttpContext ctx, long limit)
    {
        // A declared length over the limit is refused before a single byte is read. A null
        // ContentLength compares false here and falls through to the streaming check.
        if (ctx.Request.ContentLength > limit) return null;

        // Raise the cap on the live limit feature. MaxRequestBodySize is the
        // backstop for chunked bodies with no Content-Length.
        var maxBody = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // The feature goes read-only once the body has started being read. In that case the
        // route's RequestSizeLimitAttribute ceiling stays in force, and the per-chunk check below
        // still applies the smaller content-type limit.
        if (maxBody is { IsReadOnly: false })
            maxBody.MaxRequestBodySize = limit;
        // Pre-sizes the stream from Content-Length, capped at the limit so a lying header can't
        // force a huge allocation. With no Content-Length it starts at 0 and grows as chunks
        // arrive. The int cast holds because every limit here is well under 2 GB.
        var remaining = (int)Math.Min(ctx.Request.ContentLength ?? 0, limit);
        using var ms = new MemoryStream(remaining);
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            int read;
            while ((read = await ctx.Request.Body.ReadAsync(buffer, ctx.RequestAborted)) > 0)
            {
                // Checked per chunk against bytes already kept, so a chunked body with no
                // Content-Length is cut off at most one 64 KB read past the limit. Nothing over
                // the limit is ever written into the stream.
                if (ms.Length + read > limit) return null;
                ms.Write(buffer, 0, read);
            }
        }
        catch (BadHttpRequestException ex) when (ex.StatusCode == 413)
        {
            return null;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
        // Hand out the underlying array if the buffer is already exactly sized
        // (Content-Length matched the body) to avoid a second copy.
        return ms.TryGetBuffer(out var seg) && seg.Array is { } arr && arr.Length == seg.Count
            ? arr
            : ms.ToArray();
    }

    /// <summary>
    /// The limit is shown in whole KB by integer division, so 16 384 bytes shows as 16 KB and 10 MB
    /// shows as 10240 KB.
    /// </summary>
    private static IResult TooLarge(long limit) =>
        Results.Json(new IngestError($"Request body exceeds the limit of {limit / 1024} KB for this content type."),
            statusCode: StatusCodes.Status413PayloadTooLarge);

    private static async Task<bool> TokenExistsAsync(Guid token, IngestRateLimiter tenants, SensorDataService data)
    {
        // A throttled token is reported as not found, so callers answer 404 and log "token not
        // found" rather than signalling the throttle.
        if (tenants.IsThrottled(token)) return false;
        var tokenBytes = token.ToByteArray();
        var sensor = await data.GetSensorByTokenAsync(token);
        // The lookup already matched on this token. The fixed-time byte comparison repeats the
        // match without an early exit on the first differing byte. Sensors are tried before
        // persons, so a token held by a sensor never reaches the person lookup.
        if (sensor != null && CryptographicOperations.FixedTimeEquals(sensor.Token.ToByteArray(), tokenBytes))
            return true;
        var person = await data.GetPersonByTokenAsync(token);
        return person != null && CryptographicOperations.FixedTimeEquals(person.Token.ToByteArray(), tokenBytes);
    }

    // Brokers and proxies put credentials and forwarding details in these;
    // they are stripped from the captured ingest headers.
    internal static readonly HashSet<string> SensitiveHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Authorization", "Proxy-Authorization", "Cookie", "Set-Cookie",
        "X-Forwarded-For", "X-Forwarded-Proto", "X-Forwarded-Host", "X-Real-IP", "Forwarded",
        "X-Api-Key", "X-Auth-Token"
    };

    private static string CaptureHeaders(HttpRequest req) => CaptureHeaders(req.Headers);

    internal static string CaptureHeaders(IHeaderDictionary headers)
    {
        // Header names are matched case-insensitively against the set. Repeated headers are merged
        // into one comma-joined string per name, so ToDictionary never meets a duplicate key.
        var dict = headers
            .Where(h => !SensitiveHeaders.Contains(h.Key))
            .ToDictionary(h => h.Key, h => h.Value.ToString());
        return System.Text.Json.JsonSerializer.Serialize(dict);
    }

    private static string RemoteIp(HttpContext ctx) =>
        IngestSource.IpOf(ctx.Connection.RemoteIpAddress);

    /// <summary>First eight hex chars (32 bits) instead of the raw GUID — enough to
    /// correlate bad calls, not enough to replay or brute-force against the live
    /// ~2¹²² pool the way a full log-sink leak would invite.</summary>
    private static string Redact(Guid token) => token.ToString("N")[..8] + "…";

    private static bool IsInvalidCoord(double? v, double min, double max) =>
        v.HasValue && (double.IsNaN(v!.Value) || double.IsInfinity(v.Value) || v.Value < min || v.Value > max);

    // ── POST /ingest/{token} ──────────────────────────────────────────────────

    private static async Task<IResult> HandlePost(
        Guid token,
        HttpContext ctx,
        EventIngestionService ingestion,
        IdempotencyCache idempotency,
        IngestRateLimiter tenants,
        SensorDataService data,
        ILoggerFactory loggerFactory)
    {
        // A retried POST (dropped connection, client-side error after the server
        // already wrote the event) carries the same Idempotency-Key and gets the
        // original outcome back instead of a duplicate history row. Only
        // successes are cached, so an erroring first attempt is retried in full.
        var idempotencyKey = ctx.Request.Headers["Idempotency-Key"].FirstOrDefault();
        // A duplicate is answered with a generic IngestRawAccepted and a fresh timestamp, not the
        // original response body, whatever kind the first submission was. Both the check and the
        // recording are keyed by token and key together, so one key reused under two tokens does
        // not collide.
        if (idempotency.IsDuplicate(token, idempotencyKey))
            return Results.Ok(new IngestRawAccepted(true, DateTime.UtcNow));

        var result = await HandlePostCore(token, ctx, ingestion, tenants, data, loggerFactory);
        // Only a 200 is recorded. A 400, 404 or 413 leaves the key unrecorded, so the client can
        // fix the request and retry with the same key.
        if (result is IStatusCodeHttpResult { StatusCode: StatusCodes.Status200OK })
            idempotency.Record(token, idempotencyKey);
        return result;
    }

    private static async Task<IResult> HandlePostCore(
        Guid token,
        HttpContext ctx,
        EventIngestionService ingestion,
        IngestRateLimiter tenants,
        SensorDataService data,
        ILoggerFactory loggerFactory)
    {
        var logger = loggerFactory.CreateLogger("Cyrerix.Frontends.HttpFrontend");

        var bodyLimit = BodyLimitFor(ctx.Request.ContentType);
        var ct = NormalizedContentType(ctx.Request.ContentType);

        // Alarm-panel frames skip the token pre-check and go straight to their
        // decoders.
        if (ct is "application/x-sia-dc03" or "application/x-contact-id")
        {
            var panelBody = await ReadBodyAsync(ctx, bodyLimit);
            if (panelBody == null) return TooLarge(bodyLimit);
            var panelText = System.Text.Encoding.UTF8.GetString(panelBody);
            var panelSource = new IngestSource(ctx.Request.Method, RemoteIp(ctx), ctx.Request.Path, CaptureHeaders(ctx.Request), panelText);
            return ct == "application/x-sia-dc03"
                ? await ingestion.IngestSiaEventAsync(token, panelText, panelSource, ctx.RequestAborted)
                : await ingestion.IngestContactIdEventAsync(token, panelText, panelSource, ctx.RequestAborted);
        }

        // The token is checked before the body is read, so an unknown token costs no body
        // buffering.
        var isValidToken = await TokenExistsAsync(token, tenants, data);
        if (!isValidToken)
        {
            logger.LogWarning("Ingest API: token not found — token={Token} ip={Ip}", Redact(token), RemoteIp(ctx));
            return Results.NotFound(new IngestError("Token does not match any known sensor or person."));
        }

        // The body limit depends on Content-Type, so a 15 KB image goes through but a 300 KB
        // text/plain body is refused here.
        var bodyBytes = await ReadBodyAsync(ctx, bodyLimit);
        if (bodyBytes == null) return TooLarge(bodyLimit);

        var parsed = PayloadParser.Parse(bodyBytes, ctx.Request.ContentType);
        var source = new IngestSource(ctx.Request.Method, RemoteIp(ctx), ctx.Request.Path, CaptureHeaders(ctx.Request), parsed.RawBody);

        switch (parsed.Kind)
        {
            case ParsedPayloadKind.SensorReading:
            {
                // PayloadParser only reports SensorReading when a value is present. NaN and
                // ±Infinity can still come through, for example from a non-JSON parse, so they are
                // refused before storage.
                var value = parsed.Value!.Value;
                if (double.IsNaN(value) || double.IsInfinity(value))
                    return Results.BadRequest(new IngestError("Invalid sensor value."));

                var result = await ingestion.IngestSensorAsync(token, value, source, parsed.ImageBytes, parsed.EventCode, parsed.Unit, ctx.RequestAborted);
                // A null result means the token passed the sensor-or-person check but isn't a
                // sensor to the ingestion service, for example a person token sent with a "value"
                // body.
                if (result is null)
                {
                    logger.LogWarning("Ingest API: sensor token not found — token={Token} ip={Ip}", Redact(token), RemoteIp(ctx));
                    return Results.NotFound(new IngestError("Sensor not found."));
                }
                if (result.Error == SensorIngestError.WrongSensorType)
                    return Results.BadRequest(new IngestError("This is a visual sensor — submit an image instead."));
                if (result.Error == SensorIngestError.FieldTooLong)
                    return Results.BadRequest(new IngestError(result.ErrorDetail ?? "A field is too long."));

                return Results.Ok(new IngestResponse(result.SensorId, result.SensorName, value, result.Timestamp));
            }

            case ParsedPayloadKind.PersonEvent:
            {
                // A missing coordinate is allowed. Only a present one that is NaN, infinite or out
                // of range is refused. Both bounds are inclusive, so ±90 and ±180 are accepted.
                if (IsInvalidCoord(parsed.Latitude, -90, 90))
                    return Results.BadRequest(new IngestError("Invalid latitude. Must be between -90 and 90."));
                if (IsInvalidCoord(parsed.Longitude, -180, 180))
                    return Results.BadRequest(new IngestError("Invalid longitude. Must be between -180 and 180."));

                var result = await ingestion.IngestPersonAsync(token, parsed.EventType!, parsed.Latitude, parsed.Longitude, parsed.DeviceInfo, source, parsed.ImageBytes);
                if (result is null)
                {
                    logger.LogWarning("Ingest API: person token not found — token={Token} ip={Ip}", Redact(token), RemoteIp(ctx));
                    return Results.NotFound(new IngestError("Person not found."));
                }
                if (result.Error == PersonIngestError.FieldTooLong)
                    return Results.BadRequest(new IngestError(result.ErrorDetail ?? "A field is too long."));
                if (result.Error == PersonIngestError.PulseDisabled)
                    return Results.BadRequest(new IngestError("Pulse is not enabled for this person."));
                if (result.Error == PersonIngestError.UnknownEventType)
                    return Results.BadRequest(new IngestError($"Unknown event type '{parsed.EventType}'. Valid: Movement, PanicAlarm, Keepalive"));

                return Results.Ok(new IngestPersonResponse(result.PersonId, result.PersonName, result.EventType, result.Latitude, result.Longitude, result.Timestamp));
            }

            case ParsedPayloadKind.CameraImage:
            {
                var result = await ingestion.IngestImageAsync(token, parsed.ImageBytes, source, ctx.RequestAborted);
                if (result is null)
                {
                    logger.LogWarning("Ingest API: camera sensor token not found — token={Token} ip={Ip}", Redact(token), RemoteIp(ctx));
                    return Results.NotFound(new IngestError("Sensor not found."));
                }
                return result.Error switch
                {
                    ImageIngestError.NotVisualSensor => Results.BadRequest(new IngestError("Not a visual sensor.")),
                    ImageIngestError.TooLarge => Results.BadRequest(new IngestError($"Image too large. {result.ErrorDetail}")),
                    ImageIngestError.InvalidImage => Results.BadRequest(new IngestError("Invalid or unsupported image. Use JPEG or PNG within 24 megapixels.")),
                    _ => Results.Ok(new IngestImageResponse(result.SensorId, result.SensorName, result.Width, result.Height, result.Timestamp))
                };
            }

            default:
            {
                // Unknown payload — stored as-is.
                var accepted = await ingestion.IngestRawAsync(token, parsed.RawBody, source);
                // False here means the ingestion service found no owner for the token, which can
                // happen if the device was removed after the pre-check.
                if (!accepted)
                    return Results.NotFound(new IngestError("Token does not match any known sensor or person."));
                return Results.Ok(new IngestRawAccepted(true, DateTime.UtcNow));
            }
        }
    }

    // ── GET /ingest/meta/event-codes/{token} ───────────────────────────────────

    private static async Task<IResult> HandleEventCodesGet(
        Guid token,
        SensorCache sensorCache,
        SensorDataService dataService)
    {
        // Check cache first
        var cachedSensor = sensorCache.GetByToken(token);
        if (cachedSensor == null)
        {
            // Fall back to DB
            var sensor = await dataService.GetSensorByTokenAsync(token);
            if (sensor == null)
                return Results.NotFound(new IngestError("Sensor not found."));
            // Re-read cache
            cachedSensor = sensorCache.GetByToken(token);
            // A sensor that exists in the database but is still absent from the cache after the
            // lookup is reported as not found. The event codes come only from the cached entry's
            // Type.
            if (cachedSensor == null)
                return Results.NotFound(new IngestError("Sensor not found."));
        }

        var codes = SensorMeta.GetValidEventCodes(cachedSensor.Type);
        return Results.Ok(new SensorEventCodesResponse(cachedSensor.Type.ToString(), codes));
    }

    // ── POST /ingest/{token}/raw ─────────────────────────────────────────────

    private static async Task<IResult> HandleRawPost(
        Guid token,
        HttpContext ctx,
        EventIngestionService ingestion,
        IngestRateLimiter tenants,
        SensorDataService data,
        ILoggerFactory loggerFactory)
    {
        var logger = loggerFactory.CreateLogger("Cyrerix.Frontends.HttpFrontend");

        // Validate token exists before accepting payload
        var isValidToken = await TokenExistsAsync(token, tenants, data);
        if (!isValidToken)
        {
            logger.LogWarning("Ingest API: raw token not found — token={Token} ip={Ip}", Redact(token), RemoteIp(ctx));
            return Results.NotFound(new IngestError("Token does not match any known sensor or person."));
        }

        // This route always uses the text ceiling whatever the Content-Type is, so an image posted
        // here over 256 KB is refused.
        var bodyBytes = await ReadBodyAsync(ctx, MaxTextBodyBytes);
        if (bodyBytes == null) return TooLarge(MaxTextBodyBytes);
        // Invalid UTF-8 sequences are replaced rather than rejected, so binary bodies are accepted
        // but not stored byte-for-byte.
        var rawPayload = System.Text.Encoding.UTF8.GetString(bodyBytes);

        var source = new IngestSource(ctx.Request.Method, RemoteIp(ctx), ctx.Request.Path, CaptureHeaders(ctx.Request), rawPayload);
        var ok = await ingestion.IngestRawAsync(token, rawPayload, source);
        if (!ok)
        {
            logger.LogWarning("Ingest API: raw token not found — token={Token} ip={Ip}", Redact(token), RemoteIp(ctx));
            return Results.NotFound(new IngestError("Token does not match any known sensor or person."));
        }
        return Results.Ok(new IngestRawAccepted(true, DateTime.UtcNow));
    }
}
