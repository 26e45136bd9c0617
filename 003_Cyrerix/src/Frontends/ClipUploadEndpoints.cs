using System.Globalization;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Cyrerix.Edge;
using Cyrerix.Services;
using Cyrerix.Services.Clips;

namespace Cyrerix.Frontends;

/// The server's end of a camera clip upload: the edge POSTs the clip it cut, authenticating
/// with its camera token, and the bytes are streamed to disk as they arrive, never buffered
/// whole. Behind the edge rate limit.
public static class ClipUploadEndpoints
{
    /// The request header that carries the measured lead of the clip.
    public const string LeadHeader = "X-Clip-Lead-Ms";
    /// <summary>
    /// The same size serves the file stream buffer and the copy buffer.
    /// </summary>
    private const int BufferBytes = 64 * 1024;

    /// A silent upload ends rather than hanging: thirty seconds of nothing is a dead request,
    /// and the claim must not stay held behind it.
    internal static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);

    public static void MapClipUploadEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/edge/clip/{token:guid}/{clipId:int}", UploadAsync)
           .AllowAnonymous()
           .RequireRateLimiting("edge-update");
    }

    private static async Task<IResult> UploadAsync(
        Guid token, int clipId, HttpContext ctx, ILoggerFactory loggers)
    {
        var log = loggers.CreateLogger(typeof(ClipUploadEndpoints));
        // An unknown tenant or a camera mismatch answers 404 and every other failure answers 401,
        // so only credential faults say "unauthorized".
        var auth = await EdgeAuth.VerifyCameraAsync(ctx, token, log, "clip upload");
        if (!auth.Ok)
            return auth.Status is EdgeAuthStatus.UnknownToken or EdgeAuthStatus.NotLiveCamera
                ? Results.NotFound()
                : Results.Unauthorized();
        var camera = auth.Camera!;

        // Without a recorder registered, uploads are not accepted at all.
        var recorder = ctx.RequestServices.GetService<IClipRecorder>();
        if (recorder == null)
            return Results.NotFound();

        // Before anything is read: a second upload of a clip already claimed is refused.
        var claim = recorder.ClaimUpload(clipId, camera.Id);
        if (claim.Status == ClipUploadClaimStatus.AlreadyClaimed)
        {
            log.LogWarning(
                "[Edge] {Token}: second upload of clip {ClipId} refused",
                token.ToString()[..8], clipId);
            return Results.Conflict();
        }
        // Only a fresh claim with an upload attached proceeds; any other status means this clip
        // was not expected from this camera.
        if (claim.Status != ClipUploadClaimStatus.Accepted || claim.Upload == null)
        {
            log.LogDebug(
                "[Edge] {Token}: upload of clip {ClipId} refused: not expected",
                token.ToString()[..8], clipId);
            return Results.NotFound();
        }
        var upload = claim.Upload;

        // The request body cap follows the upload's own limit where it can still be changed.
        var maxBody = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // Once the body has started to be read the limit is read-only; the copy loop still
        // enforces MaxBytes itself.
        if (maxBody is { IsReadOnly: false })
            maxBody.MaxRequestBodySize = upload.MaxBytes;
        // A clip crosses the WAN; the rate floor suits command traffic.
        var dataRate = ctx.Features.Get<IHttpMinRequestBodyDataRateFeature>();
        // Clearing the minimum rate leaves stalls to the idle timeout in CopyBodyAsync instead of
        // Kestrel dropping a slow WAN link.
        if (dataRate != null)
            dataRate.MinDataRate = null;

        // The body is an MPEG transport stream; anything else is still accepted.
        var contentType = ctx.Request.ContentType;
        if (!string.Equals(contentType, "video/mp2t", StringComparison.OrdinalIgnoreCase))
            log.LogDebug("[Edge] {Token}: clip {ClipId} arrives as {ContentType}, not video/mp2t",
                token.ToString()[..8], clipId, contentType ?? "(none)");
        // A missing or malformed lead header is stored as null; it never fails the upload.
        var leadMs = ParseLead(ctx.Request.Headers[LeadHeader].FirstOrDefault());

        // Starts as a server-side failure so the finally block records a verdict even if the file
        // cannot be created.
        var result = new CopyResult(ClipUploadEnd.Truncated, 0, "the upload failed on the server");
        try
        {
            // Known before touching the body: a complete clip is not a large-request cut-off.
            if (ctx.Request.ContentLength > upload.MaxBytes)
                result = new CopyResult(ClipUploadEnd.TooLarge, 0, TooLargeReason(upload.MaxBytes));
            else
            {
                // The area is the clip store's own; a missing tenant directory is no reason to
                // cut a clip short.
                Directory.CreateDirectory(Path.GetDirectoryName(upload.PartialPath)!);
                await using var file = new FileStream(upload.PartialPath, FileMode.Create,
                    FileAccess.Write, FileShare.None, BufferBytes, useAsync: true);
                result = await CopyBodyAsync(ctx.Request.Body, file, upload.MaxBytes, IdleTimeout,
                    ctx.RequestAborted);
            }
        }
        finally
        {
            // The server verdict is recorded whatever happened above: a body that stalled, a
            // file that would not write, the request dying, a clip larger than the cap.
            await upload.CompleteAsync(result.End, result.Bytes, leadMs, result.Reason);
        }

        switch (result.End)
        {
            case ClipUploadEnd.Complete:
                log.LogInformation("[Edge] {Token}: clip {ClipId} uploaded ({Bytes} bytes)",
                    token.ToString()[..8], clipId, result.Bytes);
                return Results.NoContent();
            case ClipUploadEnd.TooLarge:
                log.LogWarning("[Edge] {Token}: clip {ClipId} refused: {Reason}",
                    token.ToString()[..8], clipId, result.Reason);
                return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            default:
                log.LogWarning(result.Error,
                    "[Edge] {Token}: upload of clip {ClipId} cut short after {Bytes} bytes: {Reason}",
                    token.ToString()[..8], clipId, result.Bytes, result.Reason);
                return Results.StatusCode(result.IdleTimedOut
                    ? StatusCodes.Status408RequestTimeout
                    : StatusCodes.Status400BadRequest);
        }
    }

    /// The edge's measured lead, or null when the header is absent or malformed.
    internal static int? ParseLead(string? value) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var ms)
            ? ms
            : null;

    /// <summary>
    /// Whole megabytes only: a cap of 50 MB plus 100 bytes reads "50 MB", and 500 000 bytes reads
    /// "500000 bytes".
    /// </summary>
    private static string TooLargeReason(long maxBytes) =>
        "the clip is larger than " +
        (maxBytes >= 1024 * 1024 ? $"{maxBytes / (1024 * 1024)} MB" : $"{maxBytes} bytes");

    /// Streams the body into the partial file and decides how the request ended.
    internal static async Task<CopyResult> CopyBodyAsync(
        Stream body, Stream file, long maxBytes, TimeSpan idleTimeout, CancellationToken aborted)
    {
        var buffer = new byte[BufferBytes];
        var writing = false;
        long bytes = 0;
        // Linked to the request so one token covers both the idle timer and the client going away.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(aborted);
        try
        {
            while (true)
            {
                // The timer restarts before each read, so it limits a silence, not the whole
                // upload.
                idle.CancelAfter(idleTimeout);
                var read = await body.ReadAsync(buffer, idle.Token);
                if (read == 0)
                    return new CopyResult(ClipUploadEnd.Complete, bytes, null);
                // Checked before writing, so the partial file never holds more than maxBytes;
                // Bytes reports what was written.
                if (bytes + read > maxBytes)
                    return new CopyResult(ClipUploadEnd.TooLarge, bytes, TooLargeReason(maxBytes));
                writing = true;
                // The write uses only the request token; the idle timer covers reads, not a slow
                // disk.
                await file.WriteAsync(buffer.AsMemory(0, read), aborted);
                writing = false;
                bytes += read;
            }
        }
        catch (BadHttpRequestException e) when (e.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            return new CopyResult(ClipUploadEnd.TooLarge, bytes, TooLargeReason(maxBytes));
        }
        catch (OperationCanceledException) when (!aborted.IsCancellationRequested)
        {
            return new CopyResult(ClipUploadEnd.Truncated, bytes,
                $"no data from the edge for {idleTimeout.TotalSeconds:0} s", IdleTimedOut: true);
        }
        catch (OperationCanceledException)
        {
            return new CopyResult(ClipUploadEnd.Truncated, bytes,
                "the edge closed the connection");
        }
        catch (IOException e)
        {
            // The flag tells a disk failure from a broken connection, since both surface as
            // IOException.
            return new CopyResult(ClipUploadEnd.Truncated, bytes,
                writing ? "the server could not write the clip" : "the connection to the edge broke",
                Error: e);
        }
    }

    /// What the body copy learned, and the server verdict on the upload.
    internal readonly record struct CopyResult(
        ClipUploadEnd End, long Bytes, string? Reason, bool IdleTimedOut = false, Exception? Error = null);
}
