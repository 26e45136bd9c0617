using Cyrerix.Models;

namespace Cyrerix.Services.Zigbee;

/// <summary>
/// In-memory state for one running coordinator (a <see cref="CoordinatorHost"/> row the hub has started). One is owned
/// per slot by the <c>CoordinatorSupervisor</c>. The <see cref="Radio"/> is the host EmberZNet stack, or a host-only
/// coordinator's streamed equivalent -- the hub doesn't care which.
/// </summary>
public sealed class CoordinatorRuntime
{
    /// <summary>Stable per-tenant slot id.</summary>
    public required int Id { get; init; }

    /// <summary>The tenant whose Zigbee radio this is.</summary>
    public required int TenantId { get; init; }

    public string Name { get; set; } = "";

    /// <summary>Transport: a host USB/TCP port, or a stream the owned host coordinator serves to a remote box.</summary>
    public required CoordinatorHost Host { get; init; }

    /// <summary>The serial port path passed to the radio -- an ember-ash provider, or "tcp:host:port".</summary>
    public required string SerialPort { get; init; }

    /// <summary>
    /// Changed only inside this assembly, so the supervisor is the sole writer of run state, error
    /// and join-window deadline.
    /// </summary>
    public CoordinatorRunState State { get; internal set; } = CoordinatorRunState.Stopped;
    public string? Error { get; internal set; }
    /// <summary>
    /// Null when no pairing window is known to be open.
    /// </summary>
    public DateTime? JoinOpenUntil { get; internal set; }

    /// <summary>The TCP peer IP of the open session.</summary>
    internal string RemoteIp { get; set; } = "";

    /// <summary>The formed network's parameters, or <c>null</c> until it forms.</summary>
    public ZigbeeNetworkInfo? Network => Radio?.Network;

    /// <summary>
    /// Null before the supervisor starts the slot, which is also when Network reads as null.
    /// </summary>
    internal IZigbeeCoordinator? Radio { get; set; }
    /// <summary>
    /// Cancels the slot's loop; it is held together with Loop so a stop can wait for the loop to
    /// finish before disposing Radio.
    /// </summary>
    internal CancellationTokenSource? Cts { get; set; }
    internal Task? Loop { get; set; }
}
