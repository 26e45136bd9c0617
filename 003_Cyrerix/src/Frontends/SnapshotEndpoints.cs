using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using Cyrerix.Services;

namespace Cyrerix.Frontends;

/// <summary>Latest-snapshot and specific-image endpoints for bridge sensors.</summary>
public static class SnapshotEndpoints
{
    /// <summary>
    /// Every route requires an authenticated user; per-sensor ownership or tenant is still checked
    /// inside each handler.
    /// </summary>
    public static void MapSnapshotEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/camera/{sensorId:int}/latest.jpg", HandleLatest).RequireAuthorization();
        app.MapGet("/camera/{sensorId:int}/analysed.jpg", HandleAnalysedImage).RequireAuthorization();
        app.MapGet("/camera/{sensorId:int}/analysed.json", HandleAnalysedJson).RequireAuthorization();
        app.MapGet("/camera/image/{imageId:int}", HandleImage).RequireAuthorization();
    }

    /// <summary>
    /// The latest analysed frame of the camera as JPEG, so a single still can be shown without having to
    /// reproduce the drawing.
    /// </summary>
    private static async Task HandleAnalysedImage(int sensorId, HttpContext ctx, SensorCache sensorCache,
        Services.Detection.LatestDetectionCache analysed)
    {
        var entry = Analysed(sensorId, ctx, sensorCache, analysed);
        if (entry is null) return;
        // The ETag prefix "a" keeps analysed-frame tags distinct from the "s" and "i" tags of the
        // latest still, so a cached still never validates as an analysed frame with the same
        // number.
        if (NotModified(ctx, $"\"a{entry.Sequence}\"")) return;
        ctx.Response.ContentType = "image/jpeg";
        ctx.Response.ContentLength = entry.Jpeg.Length;
        await ctx.Response.Body.WriteAsync(entry.Jpeg, ctx.RequestAborted);
    }

    /// <summary>
    /// The model's findings for the camera's latest analysed frame, as plain JSON. Each detection lists the
    /// sensor's detection regions it falls in; empty when none were defined.
    /// </summary>
    private static async Task HandleAnalysedJson(int sensorId, HttpContext ctx, SensorCache sensorCache,
        Services.Detection.LatestDetectionCache analysed)
    {
        var entry = Analysed(sensorId, ctx, sensorCache, analysed);
        if (entry is null) return;
        if (NotModified(ctx, $"\"a{entry.Sequence}\"")) return;
        // A sensor without a detection configuration gets an empty region list, so every item
        // reports no regions rather than failing.
        var regions = sensorCache.GetById(sensorId)?.Detection?.Regions ?? new List<Models.DetectionRegion>();
        // The captured time is marked as UTC so the JSON carries a UTC designator instead of an
        // unspecified local time.
        var dto = new AnalysedFrameDto(entry.Sequence, DateTime.SpecifyKind(entry.CapturedUtc, DateTimeKind.Utc),
            entry.Width, entry.Height, entry.ModelId, entry.RanOn,
            entry.Items.Select(d => new AnalysedItemDto(d.Label, d.ClassId, Math.Round(d.Score, 3),
                Math.Round(d.X1, 4), Math.Round(d.Y1, 4), Math.Round(d.X2, 4), Math.Round(d.Y2, 4),
                Services.Detection.RegionFilter.RegionsOf(d, regions))).ToList());
        await ctx.Response.WriteAsJsonAsync(dto, ctx.RequestAborted);
    }

    /// <summary>The sensor's analysed frame, or null after writing 404/403 - shared by both analysed endpoints.</summary>
    private static Services.Detection.LatestDetectionCache.Entry? Analysed(int sensorId, HttpContext ctx,
        SensorCache sensorCache, Services.Detection.LatestDetectionCache analysed)
    {
        // Existence is checked before ownership, so an unknown id answers 404 and a known but
        // foreign one answers 403.
        var sensor = sensorCache.GetById(sensorId);
        if (sensor is null) { ctx.Response.StatusCode = StatusCodes.Status404NotFound; return null; }
        if (!BridgeFrontend.UserOwnsSensor(ctx, sensor)) { ctx.Response.StatusCode = StatusCodes.Status403Forbidden; return null; }
        var entry = analysed.Get(sensorId);
        // The sensor is known and owned, but nothing has been analysed yet; this still answers
        // 404.
        if (entry is null) ctx.Response.StatusCode = StatusCodes.Status404NotFound;
        return entry;
    }

    /// <summary>
    /// Sets the freshness <c>ETag</c> and <c>Cache-Control</c> for a still, and (setting <c>304</c>) returns whether the
    /// client's <c>If-None-Match</c> already names it.
    /// </summary>
    private static bool NotModified(HttpContext ctx, string etag)
    {
        // The headers are set before the comparison so a 304 also carries the ETag and cache
        // policy.
        ctx.Response.Headers.ETag = etag;
        // "no-cache" makes the browser revalidate every time, so a new frame shows at once while
        // an unchanged one costs only a 304.
        ctx.Response.Headers.CacheControl = "private, no-cache, max-age=0";
        // Matching is exact and ordinal: a weak "W/" tag, a "*" or a list packed into one header
        // value does not match and gets the full body.
        foreach (var candidate in ctx.Request.Headers.IfNoneMatch)
            if (string.Equals(candidate, etag, StringComparison.Ordinal))
            {
                ctx.Response.StatusCode = StatusCodes.Status304NotModified;
                return true;
            }
        return false;
    }

    private static async Task HandleImage(int imageId, HttpContext ctx, SensorDataService data)
    {
        var image = await data.GetCameraImageByIdAsync(imageId);
        var userTenant = ctx.User.FindFirst("tenant_id")?.Value;
        // A missing image, a user without a numeric tenant claim and another tenant's image all
        // answer 404 alike, so a caller cannot tell which ids exist.
        if (image is null || !int.TryParse(userTenant, out var tenantId) || image.TenantId != tenantId)
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        // Stored bytes are immutable.
        ctx.Response.Headers.CacheControl = "private, max-age=31536000, immutable";
        ctx.Response.ContentType = string.IsNullOrEmpty(image.ContentType) ? "image/jpeg" : image.ContentType;
        ctx.Response.ContentLength = image.Data.Length;
        await ctx.Response.Body.WriteAsync(image.Data, ctx.RequestAborted);
    }

    /// <summary>
    /// <para>Every response carries a freshness <c>ETag</c> and <c>Cache-Control</c>, and honours a matching
    /// <c>If-None-Match</c> with <c>304</c>.</para>
    /// <para>Two paths:</para>
    /// <list type="bullet">
    /// <item>The cached latest snapshot of the sensor, when there is one.</item>
    /// <item>Otherwise the newest stored camera image of the sensor.</item>
    /// </list>
    /// </summary>
    private static async Task HandleLatest(int sensorId, HttpContext ctx, SensorCache sensorCache,
        LatestSnapshotCache latest, SensorDataService data)
    {
        var sensor = sensorCache.GetById(sensorId);
        if (sensor is null) { ctx.Response.StatusCode = StatusCodes.Status404NotFound; return; }
        if (!BridgeFrontend.UserOwnsSensor(ctx, sensor)) { ctx.Response.StatusCode = StatusCodes.Status403Forbidden; return; }

        // The cached frame wins over the stored image; an "s" tag comes from the snapshot sequence
        // and an "i" tag from the image id, so switching source always changes the tag.
        var ringFrame = latest.Get(sensorId);
        byte[] bytes;
        string etag;
        string mime;
        if (ringFrame is not null)
        {
            bytes = ringFrame.Jpeg; etag = $"\"s{ringFrame.Sequence}\""; mime = "image/jpeg";
        }
        else
        {
            var image = await data.GetLatestCameraImageAsync(sensorId);
            // Neither a cached frame nor a stored image exists for the sensor.
            if (image is null) { ctx.Response.StatusCode = StatusCodes.Status404NotFound; return; }
            bytes = image.Data; etag = $"\"i{image.Id}\""; mime = string.IsNullOrEmpty(image.ContentType) ? "image/jpeg" : image.ContentType;
        }

        // The tag is compared before any body is written; a 304 returns with no content.
        if (NotModified(ctx, etag)) return;
        ctx.Response.ContentType = mime;
        ctx.Response.ContentLength = bytes.Length;
        await ctx.Response.Body.WriteAsync(bytes, ctx.RequestAborted);
    }

    /// <summary>One detection: its label, class, score, normalised corners and the regions it falls in. Corners are
    /// rounded to four decimals - enough to place a box on a re-scaled copy of the frame.</summary>
    public sealed record AnalysedItemDto(string Label, int ClassId, double Score, double X1, double Y1, double X2, double Y2,
        IReadOnlyList<string> Regions);

    /// <summary>A camera's latest analysed frame: when it was captured, at what size (normalised <c>0..1</c> corners are
    /// relative to this), which model ran where, and what the model saw.</summary>
    public sealed record AnalysedFrameDto(long Sequence, DateTime CapturedUtc, int Width, int Height, string ModelId,
        string RanOn, IReadOnlyList<AnalysedItemDto> Items);
}
