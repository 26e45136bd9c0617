namespace EmberZNet;

/// <summary>
/// Lifecycle of the serial link to the coordinator; only these three states exist.
/// </summary>
public enum AshConnectionState
{
    Disconnected,
    Connecting,
    Connected,
}
