namespace Cyrerix.Models;

/// <summary>
/// A radio coordinator the hub is configured to use, run either by the hub itself or by an edge
/// runtime, and belonging to at most one <see cref="Site"/>.
///
/// <para>Each coordinator authenticates to the hub with its own <see cref="Token"/>; an edge
/// runtime additionally holds a secret whose hash is <see cref="EdgeSecretHash"/>.</para>
/// </summary>
public class Coordinator
{
    public int Id { get; set; }

    public int TenantId { get; set; }

    /// <summary>NULL until the site it belongs to is named.</summary>
    public int? SiteId { get; set; }

    public string Name { get; set; } = "";

    /// <summary>
    /// A fresh random token is made for each new coordinator; it is the credential the coordinator
    /// presents to the hub.
    /// </summary>
    public Guid Token { get; set; } = Guid.NewGuid();

    /// <summary>
    /// New coordinators start enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// UTC, like the other timestamps in these models.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public CoordinatorKind Kind { get; set; }

    /// <summary>Whether the hub runs the coordinator in-process or an edge runtime outside its process boundary.</summary>
    public CoordinatorHost Host { get; set; }

    /// <summary>The serial port the coordinator's adapter is attached to. NULL until chosen.</summary>
    public string? SerialPort { get; set; }

    /// <summary>
    /// Hash of the edge runtime's secret. Null when the coordinator has no edge credential.
    /// </summary>
    public string? EdgeSecretHash { get; set; }

    /// <summary>Last time the edge runtime checked in (config poll).</summary>
    public DateTime? LastSeen { get; set; }

    /// <summary>The coordinator's own network as JSON, null until it has been reported.</summary>
    public string? NetworkJson { get; set; }
}
