using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Frontends;

/// <summary>Outcome of verifying a request from a camera plugin.</summary>
/// <param name="Status">Why a request was (not) accepted.</param>
/// <param name="Camera">The cached sensor the token names; non-null exactly when <paramref name="Status"/> is <see cref="EdgeAuthStatus.Ok"/>.</param>
public sealed record EdgeCameraAuth(EdgeAuthStatus Status, SensorCache.Entry? Camera = null)
{
    /// <summary>True when the camera plugin may proceed.</summary>
    [MemberNotNullWhen(true, nameof(Camera))]
    public bool Ok => Status == EdgeAuthStatus.Ok;
}

/// <summary>The camera plugin's authentication. Shared by the event hub and the edge client's update endpoints.</summary>
/// <remarks>
/// The token proves which camera is speaking; the edge secret proves the request is from the installation the camera row belongs
/// to. Only live cameras are accepted.
/// </remarks>
public static class EdgeAuth
{
    /// <summary>Header carrying the per-installation shared secret.</summary>
    public const string SecretHeader = "X-Edge-Secret";

    /// <summary>
    /// Checks a camera plugin's token and edge secret.
    /// </summary>
    /// <param name="ctx">The request. Scopes its own services: the same context serves the rest of the request.</param>
    /// <param name="token">The token the plugin sent as <c>X-Edge-Token</c>.</param>
    /// <param name="log">Where to note a refused request; <see langword="null"/> stays quiet.</param>
    /// <param name="what">What the request wanted, for the note: "connection", "event", "request".</param>
    public static async Task<EdgeCameraAuth> VerifyCameraAsync(HttpContext ctx, Guid token, ILogger? log = null, string what = "request")
    {
        // The sensor cache lookup and type check need no scope; a fresh scope is made only once
        // the secret has to be checked against stored data.
        var cached = ctx.RequestServices.GetRequiredService<SensorCache>().GetByToken(token);
        if (cached is null) return new EdgeCameraAuth(EdgeAuthStatus.UnknownToken);
        // A non-camera token still carries its cached entry, though Ok stays false, so callers can
        // log what the token named.
        if (cached.Type != SensorType.LiveCamera) return new EdgeCameraAuth(EdgeAuthStatus.NotLiveCamera, cached);
        // SensorDataService is resolved from its own scope so it is disposed here, independently
        // of the request's services.
        using var scope = ctx.RequestServices.GetRequiredService<IServiceScopeFactory>().CreateScope();
        var data = scope.ServiceProvider.GetRequiredService<SensorDataService>();
        // A missing header arrives as null and is left to VerifyEdgeSecretAsync to refuse.
        if (await data.VerifyEdgeSecretAsync(cached.Id, ctx.Request.Headers[SecretHeader].FirstOrDefault()))
            return new EdgeCameraAuth(EdgeAuthStatus.Ok, cached);
        // Distinguished for the plugin - "ask the server owner to generate one" is useful where
        // "check your configuration" is not - and refused all the same.
        if (!await data.HasEdgeSecretAsync(cached.Id))
        {
            // No remote address in this note: the refusal comes from server-side setup, not from
            // what the caller sent.
            log?.LogWarning("[Edge] {What} for sensor {Id} refused: no edge secret generated (camera settings page)", what, cached.Id);
            return new EdgeCameraAuth(EdgeAuthStatus.NoSecret, cached);
        }
        // Both a missing header and a wrong value end here; the log does not tell them apart.
        log?.LogWarning("[Edge] {What} for sensor {Id} from {Remote} refused: missing or wrong {Header}", what, cached.Id, ctx.Connection.RemoteIpAddress, SecretHeader);
        return new EdgeCameraAuth(EdgeAuthStatus.BadSecret, cached);
    }
}
