/*
 * Live player connection states, from Connecting (0) to Unsupported (4).
 */
namespace Cyrerix.Components.Shared;

public enum LivePlayerState
{
    Connecting = 0,
    Live = 1,
    Reconnecting = 2,
    NoSignal = 3,
    Unsupported = 4,
}
