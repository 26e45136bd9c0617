/*
 * Maps the state string reported by a live video player to a LivePlayerState, then derives its
 * display from that state: whether it counts as busy, its status message and an optional icon
 * class.
 */
namespace Cyrerix.Components.Shared;

public static class LivePlayerStatus
{
    public const string DefaultNoSignalText = "No signal: camera is offline or not connected";

    /// <summary>
    /// Any string not listed here, including null-free typos or different casing, falls back to
    /// Connecting.
    /// </summary>
    public static LivePlayerState Parse(string state) => state switch
    {
        "live"        => LivePlayerState.Live,
        "reconnecting" => LivePlayerState.Reconnecting,
        "nosignal"    => LivePlayerState.NoSignal,
        "unsupported" => LivePlayerState.Unsupported,
        _             => LivePlayerState.Connecting,
    };

    public static bool IsBusy(LivePlayerState state) =>
        state is LivePlayerState.Connecting or LivePlayerState.Reconnecting;

    /// <summary>
    /// Live falls to the default and gets an empty message, and callers can override only the
    /// no-signal wording.
    /// </summary>
    public static string Text(LivePlayerState state,
        string noSignalText = DefaultNoSignalText) => state switch
    {
        LivePlayerState.Connecting    => "Connecting to camera…",
        LivePlayerState.Reconnecting  => "Reconnecting…",
        LivePlayerState.NoSignal      => noSignalText,
        LivePlayerState.Unsupported   => "This browser cannot play live video",
        _                             => "",
    };

    /// <summary>
    /// Null means no icon, and only NoSignal and Unsupported get one.
    /// </summary>
    public static string? Icon(LivePlayerState state) => state switch
    {
        LivePlayerState.NoSignal    => "bi-camera-video-off",
        LivePlayerState.Unsupported => "bi-exclamation-triangle",
        _                           => null,
    };
}
