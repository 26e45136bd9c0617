using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services.Zigbee;

namespace Cyrerix.Services.Devices;

/// <summary>
/// Info about an HTTP relay as used by the dashboard.
/// </summary>
/// <param name="Id">Device id.</param>
/// <param name="Name">Display name.</param>
/// <param name="Enabled">Whether the portal lets devices connect / accepts measurements.</param>
/// <param name="Connected">Whether a device is online right now.</param>
/// <param name="LastSeen">When the device last connected (UTC).</param>
/// <param name="OutputCount">Number of outputs that use this relay.</param>
public sealed record HttpRelayInfo(int Id, string Name, bool Enabled, bool Connected, DateTime? LastSeen, int OutputCount);

/// <summary>
/// CRUD for edge-connected HTTP relays that collect sensor measurements (a
/// <see cref="CoordinatorKind.HttpRelay"/> coordinator). A relay collects measurements
/// and pushes them to the portal, and outputs are attached to it per sensor.
/// </summary>
public sealed class HttpRelayService(
    IDbContextFactory<ApplicationDbContext> dbFactory,
    HttpRelayHub hub,
    ILogger<HttpRelayService> log)
{
    /// <summary>
    /// Not used in this class.
    /// </summary>
    public const int MaxNameLength = 100;

    private const string NotFound = "Relay not found.";

    public async Task<List<HttpRelayInfo>> ListAsync(int tenantId)
    {
        using var db = await dbFactory.CreateDbContextAsync();

        var rows = await db.Coordinators.AsNoTracking()
            .Where(c => c.TenantId == tenantId && c.Kind == CoordinatorKind.HttpRelay)
            .OrderBy(c => c.Name).ThenBy(c => c.Id)
            .ToListAsync();

        // How many outputs use each relay, so the UI can warn before deleting.
        // Outputs aren't linked to a coordinator via a column, so this reads the stored
        // output configuration; go through OutputSpec rather than string-matching.
        var users = await OutputsUsingAsync(db, tenantId);

        // Connected is reported only for enabled relays, so a session the hub still holds during
        // disable never shows as online. LastSeen is read back from the database without a kind,
        // and is marked UTC here so it serializes as UTC.
        return rows.Select(c => new HttpRelayInfo(
            c.Id, c.Name, c.Enabled,
            c.Enabled && hub.IsConnected(c.Id),
            c.LastSeen is { } ls ? DateTime.SpecifyKind(ls, DateTimeKind.Utc) : null,
            users.TryGetValue(c.Id, out var outputs) ? outputs.Count : 0)).ToList();
    }

    /// <summary>
    /// Create an HTTP relay. Returns it alongside its plaintext bootstrap secret —
    /// the only time the secret is ever available, so the UI must show it now.
    /// </summary>
    public async Task<(Coordinator Relay, string Secret)> CreateAsync(int tenantId, string name, int? siteId)
    {
        // Validation comes before opening a context, so a bad name costs no database work.
        name = ZigbeeDeviceService.ValidName(name);

        using var db = await dbFactory.CreateDbContextAsync();
        // Rejects a site id that doesn't belong to the tenant; a null site id leaves the relay
        // without a site.
        await ZigbeeDeviceService.CheckSiteAsync(db, tenantId, siteId);

        var secret = ZigbeeDeviceService.NewSecret();
        var relay = new Coordinator
        {
            TenantId = tenantId,
            SiteId = siteId,
            Name = name,
            Kind = CoordinatorKind.HttpRelay,
            Host = CoordinatorHost.Edge,
            EdgeSecretHash = SensorDataService.HashEdgeSecret(secret),
        };
        db.Coordinators.Add(relay);
        await db.SaveChangesAsync();

        // relay.Id is populated by SaveChangesAsync, so this must follow it.
        log.LogInformation("HTTP relay {Relay} created for tenant {TenantId}", relay.Id, tenantId);
        return (relay, secret);
    }

    /// <summary>
    /// Rotate the edge secret. Invalidates the previous one, so any device still using
    /// it is disconnected. The new secret is returned once; the hash stored.
    /// </summary>
    public async Task<(Coordinator Relay, string Secret)> RotateSecretAsync(int relayId, int tenantId)
    {
        using var db = await dbFactory.CreateDbContextAsync();
        var relay = await FindAsync(db, relayId, tenantId);

        var secret = ZigbeeDeviceService.NewSecret();
        relay.EdgeSecretHash = SensorDataService.HashEdgeSecret(secret);
        // The hash is saved before disconnecting, so the device can't reconnect with the old
        // secret in between.
        await db.SaveChangesAsync();

        log.LogInformation("Edge secret of HTTP relay {Relay} rotated", relayId);
        // This drops any live session, which authenticated with the old secret.
        await hub.DisconnectAsync(relayId, "The edge secret was changed.");
        return (relay, secret);
    }

    /// <summary>
    /// Enable / disable. A disabled relay refuses connections and drops any open session.
    /// </summary>
    public async Task SetEnabledAsync(int relayId, int tenantId, bool enabled)
    {
        using var db = await dbFactory.CreateDbContextAsync();
        var rows = await db.Coordinators
            .Where(c => c.Id == relayId && c.TenantId == tenantId && c.Kind == CoordinatorKind.HttpRelay)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.Enabled, enabled));
        // Zero rows also covers a relay of another tenant or another kind, so callers can't tell
        // "absent" from "not yours".
        if (rows == 0) throw new UnauthorizedAccessException(NotFound);

        // Disconnect runs only after the flag is stored, so a reconnect racing this call is
        // refused.
        if (!enabled) await hub.DisconnectAsync(relayId, "The relay was disabled.");
    }

    public async Task DeleteAsync(int relayId, int tenantId)
    {
        using var db = await dbFactory.CreateDbContextAsync();
        var relay = await FindAsync(db, relayId, tenantId);

        // Refuse while outputs still point at it: a sensor's next measurement would have
        // nowhere to go, silently.
        var users = await OutputsUsingAsync(db, tenantId);
        if (users.TryGetValue(relayId, out var outputs) && outputs.Count > 0)
        {
            // At most five names are listed; e.g. eight outputs give five names followed by "and 3
            // more".
            var names = string.Join(", ", outputs.Take(5)) + (outputs.Count > 5 ? $" and {outputs.Count - 5} more" : "");
            throw new InvalidOperationException(
                $"{(outputs.Count == 1 ? "An output uses" : $"{outputs.Count} outputs use")} this relay: {names}. Change {(outputs.Count == 1 ? "it" : "them")} first.");
        }

        // The output check and this removal are separate steps, so an output attached in between
        // isn't caught.
        db.Coordinators.Remove(relay);
        await db.SaveChangesAsync();

        log.LogInformation("HTTP relay {Relay} deleted", relayId);
        // Runs after the row is gone, so a reconnect attempt finds no relay.
        await hub.DisconnectAsync(relayId, "The relay was deleted.");
    }

    /// <summary>
    /// Tenant and kind are part of the lookup, so an id from another tenant or a non-relay
    /// coordinator is reported as not found.
    /// </summary>
    private static async Task<Coordinator> FindAsync(ApplicationDbContext db, int relayId, int tenantId)
        => await db.Coordinators.FirstOrDefaultAsync(c =>
               c.Id == relayId && c.TenantId == tenantId && c.Kind == CoordinatorKind.HttpRelay)
           ?? throw new UnauthorizedAccessException(NotFound);

    /// <summary>The names of the sensors whose output configuration references a relay, keyed by its id.</summary>
    private static async Task<Dictionary<int, List<string>>> OutputsUsingAsync(ApplicationDbContext db, int tenantId)
    {
        // Cheap textual pre-filter in the database; exactness via OutputSpec below.
        var outputs = await db.Sensors.AsNoTracking()
            .Where(s => s.Site.TenantId == tenantId
                && s.OutputJson != null && EF.Functions.Like(s.OutputJson!, "%relayid%"))
            .OrderBy(s => s.Name).ThenBy(s => s.Id)
            .Select(s => new { s.Name, s.OutputJson })
            .ToListAsync();

        var map = new Dictionary<int, List<string>>();
        foreach (var s in outputs)
        {
            // The LIKE filter can match sensors whose JSON mentions relayid elsewhere; only a
            // parsed Http.RelayId counts. Sensors whose output doesn't parse are skipped, not
            // counted.
            if (OutputSpec.Parse(s.OutputJson)?.Http?.RelayId is { } id)
            {
                // Names are appended in the query's name-then-id order, so each list stays sorted
                // for the delete message.
                if (!map.TryGetValue(id, out var list)) map[id] = list = [];
                list.Add(s.Name);
            }
        }
        return map;
    }
}
