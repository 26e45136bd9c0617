using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Cyrerix.Services;
using Cyrerix.Updater;
using static Cyrerix.Updater.ServerReleaseSource;

namespace Cyrerix.Frontends;

/// <summary>The updater's half of the edge client: the installed release's signed manifest and its archives, to the fleet's cameras.</summary>
public static class EdgeUpdateEndpoints
{
    /// <summary>The rate-limit policy every endpoint carries.</summary>
    public const string RateLimitPolicy = "edge-update";

    /// <summary>Registers the edge updater endpoints.</summary>
    public static void MapEdgeUpdateEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/edge/update/manifest", GetManifest)
            .AllowAnonymous()
            .RequireRateLimiting(RateLimitPolicy);
        app.MapGet("/edge/update/artifact/{rid}", GetArtifact)
            .AllowAnonymous()
            .RequireRateLimiting(RateLimitPolicy);
    }

    /// <summary>The manifest and signature the server installed.</summary>
    private static async Task<IResult> GetManifest(HttpContext ctx, IConfiguration config)
    {
        if (await AuthenticateAsync(ctx) is { } denied) return denied;
        var files = Files(config);
        if (files.ReadInstalledManifest() is not (var manifest, var signature))
            return Results.NotFound(new { error = "This server was not installed from a signed release; it has no update to offer." });
        ctx.Response.Headers.CacheControl = "no-store";
        return Results.Ok(new ManifestResponse(
            Convert.ToBase64String(manifest),
            Convert.ToBase64String(signature)));
    }

    /// <summary>
    /// One archive of the installed release, offered from the cache and fetched (then verified) from the distribution point on a miss.
    /// </summary>
    /// <param name="rid">The platform the camera runs on, in .NET ids.</param>
    /// <param name="version">What the camera believes the server runs. A mismatch is a conflict.</param>
    private static async Task<IResult> GetArtifact(string rid, string? version, HttpContext ctx, IConfiguration config,
        IHttpClientFactory httpFactory, ILogger<ReleaseManifest> log)
    {
        if (await AuthenticateAsync(ctx) is { } denied) return denied;
        var files = Files(config);
        if (files.ReadInstalledManifest() is not (var raw, var signature))
            return Results.NotFound(new { error = "No signed release installed on this server." });
        ReleaseManifest manifest;
        try { manifest = new ManifestVerifier(ManifestVerifier.EmbeddedKeys(), null).Verify(raw, signature, false).Manifest; }
        catch (UpdateException ex) { return Results.Problem(ex.Message, statusCode: 500); }
        if (version is not null && version != manifest.Version)
            return Results.Conflict(new { error = $"This server runs {manifest.Version}, not {version}." });
        if (!manifest.Artifacts.TryGetValue(rid, out var artifact))
            return Results.NotFound(new { error = $"Release {manifest.Version} has no archive for {rid}." });
        var name = Path.GetFileName(new Uri(artifact.Url).LocalPath);
        var cache = Path.Combine(files.EdgeCache, manifest.Version, name);
        // Keyed by full cache path, so each version and archive pair gets its own gate. Entries
        // are never removed, so the map grows by one per archive ever requested.
        var gate = Downloads.GetOrAdd(cache, _ => new SemaphoreSlim(1, 1));
        // Waiting ends when the camera disconnects; an abort thrown here leaves the semaphore
        // untaken, so the finally must not run for it, which holds because the try starts after.
        await gate.WaitAsync(ctx.RequestAborted);
        try
        {
            // Verified here too, not only on the camera: this cache serves every camera in the fleet, so a corrupt entry
            // would reach all of them.
            if (!File.Exists(cache))
            {
                log.LogInformation("Fetching the {Rid} archive of {Version} for edges", rid, manifest.Version);
                // Downloading to a side file and moving it only after verification means the cache
                // path never holds a partial or unverified archive.
                var tmp = cache + ".part";
                // The same source as the installer; a camera never holds the artifact URL itself.
                var source = new UrlReleaseSource(httpFactory.CreateClient("updates"),
                    config["Updates:ManifestUrl"] ?? "https://updates.example/channels/cyrerix-{channel}.json",
                    config["Updates:AuthToken"]);
                await source.DownloadAsync(manifest, rid, tmp, ctx.RequestAborted);
                ManifestVerifier.VerifyArtifact(tmp, artifact);
                // Overwrite covers a stale .part-free leftover of the same name; the move is what
                // makes the entry visible to later requests.
                File.Move(tmp, cache, overwrite: true);
                // Runs only after a fresh fetch, so the old version's directories go once the new
                // one is in place; the current version's directory is kept.
                PruneCache(files.EdgeCache, manifest.Version);
            }
        }
        catch (UpdateException ex)
        {
            log.LogWarning("Edge archive {Rid} {Version}: {Message}", rid, manifest.Version, ex.Message);
            // 502 because the failure lies in the upstream fetch or its verification, not in the
            // camera's request.
            return Results.Problem(ex.Message, statusCode: 502);
        }
        finally { gate.Release(); }
        // Range processing lets a camera resume an interrupted download of a large archive.
        return Results.File(cache, "application/octet-stream", name, enableRangeProcessing: true);
    }

    /// <summary>Checks the camera's token header and its edge secret; null when the camera may proceed.</summary>
    private static async Task<IResult?> AuthenticateAsync(HttpContext ctx)
    {
        // An absent or malformed token is refused the same way as a wrong one, so nothing tells a
        // caller which check failed.
        if (!Guid.TryParse((string?)ctx.Request.Headers["X-Edge-Token"], out var token))
            return Results.Unauthorized();
        var auth = await EdgeAuth.VerifyCameraAsync(ctx, token);
        return auth.Ok ? null : Results.Unauthorized();
    }

    /// <summary>Where the installed release and the edge cache live: the server's own data directory.</summary>
    private static UpdateFiles Files(IConfiguration config) => new(DataPaths.DataDirFrom(config, AppContext.BaseDirectory), null);

    /// <summary>Drops every cached version but this one.</summary>
    private static void PruneCache(string root, string keep)
    {
        foreach (var dir in Directory.Exists(root) ? Directory.GetDirectories(root) : [])
        {
            if (Path.GetFileName(dir) == keep) continue;
            // A directory still being served or locked is skipped and retried on the next prune.
            try { Directory.Delete(dir, recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Serializes concurrent fetches of one archive: a fleet waking at the same interval would otherwise download it once per camera.</summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Downloads = new(StringComparer.Ordinal);
}
