using Microsoft.AspNetCore.Components.Server.Circuits;

namespace Cyrerix.Services;

/// <summary>
/// Fires an event each time a Blazor Server circuit re-establishes its connection,
/// so pages can subscribe and re-sync their state. The very first connection is the
/// initial load, not a reconnect.
/// </summary>
public class ReconnectNotifier : CircuitHandler
{
    /// <summary>
    /// Instance state: this stays correct only when one handler instance serves exactly one
    /// circuit.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Raised synchronously on the connection thread; subscribers must marshal onto the renderer
    /// themselves.
    /// </summary>
    public event Action? OnReconnected;

    public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        if (!_initialized)
        {
            _initialized = true;
            return Task.CompletedTask;
        }
        OnReconnected?.Invoke();
        return Task.CompletedTask;
    }
}
