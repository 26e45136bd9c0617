using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;

namespace Cyrerix.Frontends;

/// <summary>
/// HTTP-relay listener: the equipment's WebSocket control plane on <c>/edge/relay/{token}</c>.
/// </summary>
public static partial class HttpRelayFrontend
{
    /// <summary>How long the relay end gets to present its <c>hello</c> after its websocket is accepted.</summary>
    public const int DefaultHelloTimeoutSeconds = 15;

    /// <summary>
    /// The route constraint only matches a GUID token, so any other path segment gets no match here
    /// rather than reaching the handler.
    /// </summary>
    public static void MapHttpRelayEndpoints(this IEndpointRouteBuilder app) => app.Map("/edge/relay/{token:guid}", HandleAsync)
        .AllowAnonymous().RequireRateLimiting("edge-update");

    /// <summary>Records when the relay was last seen, on a freshly created context; a failed write is logged and swallowed.</summary>
    private static async Task TouchAsync(IDbContextFactory<ApplicationDbContext> dbFactory, int relayId, ILogger log)
    {
        try
        {
            // A fresh context per call keeps this write independent of any context the caller
            // holds.
            using var db = await dbFactory.CreateDbContextAsync();
            var now = DateTime.UtcNow;
            // A set-based update with no entity load; a relay id with no matching row updates
            // nothing and raises no error.
            await db.Coordinators.Where(c => c.Id == relayId).ExecuteUpdateAsync(s => s.SetProperty(c => c.LastSeen, now));
        }
        catch (Exception ex) when (ex is DbUpdateException or System.Data.Common.DbException or ObjectDisposedException or InvalidOperationException)
        { log.LogWarning(ex, "[HttpRelay] {Relay}: could not record when it was last seen", relayId); }
    }
}
