using System.Globalization;
using System.IO;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Clips;

namespace Cyrerix.Frontends;

/// Streams a stored camera clip to the dashboard, with range support so a player can seek,
/// behind the login.
public static class ClipEndpoints
{
    public static void MapClipEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/camera/clip/{clipId:int}", HandleClip)
            .RequireAuthorization();
    }

    private static async Task<IResult> HandleClip(
        int clipId, HttpContext ctx,
        IClipStore store, SensorCache sensorCache, TenantTimeZones zones)
    {
        // A missing or non-numeric tenant claim gets the same 404 as an unknown clip, so nothing
        // tells the two apart.
        if (!int.TryParse(ctx.User.FindFirst("tenant_id")?.Value, out var tenantId))
            return Results.NotFound();

        var clip = await store.GetAsync(clipId, tenantId, ctx.RequestAborted);
        // A clip that is not yet Ready is treated as absent; serving it early would let the
        // year-long cache keep a partial file.
        if (clip == null || clip.Status != ClipStatus.Ready)
            return Results.NotFound();

        // A clip is immutable once ready, so a long-lived cache is right; Range still works.
        var file = store.Open(clip);
        if (file == null)
            return Results.NotFound();

        ctx.Response.Headers.CacheControl = "private, max-age=31536000, immutable";
        // Only the exact value "1" asks for a download; any other value streams inline with no
        // file name.
        var download = string.Equals(ctx.Request.Query["download"], "1", StringComparison.Ordinal);
        // A null download name leaves the response inline so the player can seek through Range
        // requests.
        return Results.File(file.PhysicalPath, "video/mp4",
            download ? DownloadName(clip, sensorCache, zones.Get(tenantId)) : null,
            enableRangeProcessing: true);
    }

    /// The name a saved copy gets: the camera and the tenant-local start time, so a clip saved
    /// from last Friday is not an anonymous recording.clip.mp4.
    internal static string DownloadName(CameraClip clip, SensorCache sensorCache, TimeZoneInfo zone)
    {
        var camera = sensorCache.GetById(clip.SensorId)?.Name;
        // A camera without a cached name still gets a stable name, such as camera-12.
        if (string.IsNullOrWhiteSpace(camera))
            camera = $"camera-{clip.SensorId}";
        // The actual start is used when known, otherwise the requested one, shown in the tenant's
        // zone.
        var when = (clip.StartUtc ?? clip.RequestedStartUtc).ToTenantTime(zone);
        return $"{SafeName(camera.Trim())}-{when.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.mp4";
    }

    /// Keeps a header-safe filename: letters, digits and a little punctuation.
    internal static string SafeName(string name)
    {
        var builder = new StringBuilder(name.Length);
        foreach (var c in name)
            builder.Append(char.IsAsciiLetterOrDigit(c) || c is ' ' or '-' or '.' or '_' ? c : '_');
        return builder.ToString();
    }
}
