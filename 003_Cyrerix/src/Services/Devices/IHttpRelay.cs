namespace Cyrerix.Services.Devices;

/// <summary>
/// Issues an <see cref="OutputKind.Http"/> device command from the gateway, through the
/// relay a site has paired.
/// </summary>
public interface IHttpRelay {
    bool IsConnected(int relayId);

    /// <summary>
    /// Send one command to a paired relay and wait for its answer. Fails (rather than
    /// hanging) when the relay is not connected, disconnects mid-flight, or does not
    /// answer within the requested timeout.
    /// </summary>
    Task<OutputHttpResponse> SendAsync(int relayId, int tenantId, OutputHttpRequest request,
        CancellationToken ct);
}

/// <summary>A relay that is never connected: every send fails cleanly as "not reachable".</summary>
public sealed class NullHttpRelay : IHttpRelay {
    /// <summary>
    /// Reporting never connected lets callers skip HTTP outputs without special-casing the absence
    /// of a relay.
    /// </summary>
    public bool IsConnected(int relayId) => false;

    /// <summary>
    /// The failure is returned as a completed response rather than thrown, so callers handle it
    /// like any undelivered command.
    /// </summary>
    public Task<OutputHttpResponse> SendAsync(int relayId, int tenantId,
        OutputHttpRequest request, CancellationToken ct)
        => Task.FromResult(OutputHttpResponse.Failed("The relay is not connected."));
}
