namespace EmberZNet;

/// <summary>
/// Lifecycle of the serial link to the coordinator; only these four states exist.
/// </summary>
public enum AshConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Failed, // link lost to read or port errors; the coordinator then reconnects
}
