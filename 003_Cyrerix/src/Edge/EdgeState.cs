/*
 * Holds the edge's in-memory state: per-camera connection and live-view demand keyed by token,
 * detection statistics in a separate map, and the server and update-hint versions. Updates replace
 * whole immutable records through the concurrent dictionaries. Cameras merges both maps into a
 * sorted snapshot. IsDisconnectedLongerThan compares last connection times from the TimeProvider
 * against the grace period.
 */
using System.Collections.Concurrent;

namespace Cyrerix.Edge;

public sealed class EdgeState(TimeProvider time)
{
    private readonly ConcurrentDictionary<Guid, Camera> _cameras = new();
    private readonly ConcurrentDictionary<Guid, CameraDetection> _detection = new();
    /// <summary>
    /// Used as the last connection time for cameras that never connected, so their grace period
    /// counts from startup.
    /// </summary>
    private readonly DateTime _startedUtc = time.GetUtcNow().UtcDateTime;

    public string? UpdateHintVersion { get; private set; }

    public string? ServerVersion { get; private set; }

    /// <summary>
    /// TryAdd leaves an existing entry untouched, so registering again does not reset its state.
    /// </summary>
    public void Register(Guid token) => _cameras.TryAdd(token, new Camera(Short(token), false, null, null, false));

    public void SetConnected(Guid token, bool connected)
    {
        var now = time.GetUtcNow().UtcDateTime;
        // ConnectedSinceUtc keeps its earlier value while the camera stays connected and clears on
        // disconnect. LastConnectedUtc moves to now on connect and on the switch to disconnected:
        // connected at 10:00 and dropped at 10:30 leaves it at 10:30.
        _cameras.AddOrUpdate(token,
            _ => new Camera(Short(token), connected, connected ? now : null, connected ? now : null, false),
            (_, c) => c with
            {
                Connected = connected,
                ConnectedSinceUtc = connected ? c.Connected ? c.ConnectedSinceUtc : now : null,
                LastConnectedUtc = connected || c.Connected ? now : c.LastConnectedUtc,
            });
    }

    public void SetLiveDemanded(Guid token, bool demanded) =>
        _cameras.AddOrUpdate(token,
            _ => new Camera(Short(token), false, null, null, demanded),
            (_, c) => c with { LiveDemanded = demanded });

    public void SetUpdateHint(string? serverVersion, string? hintVersion)
    {
        // A null server version keeps the previous one, but the hint is overwritten even with
        // null.
        ServerVersion = serverVersion ?? ServerVersion;
        UpdateHintVersion = hintVersion;
    }

    public void SetDetection(Guid token, CameraDetection detection) => _detection[token] = detection;

    public CameraDetection? DetectionOf(Guid token) => _detection.TryGetValue(token, out var detection) ? detection : null;

    /// <summary>
    /// Detection is joined in from its own map for each call, and the list is ordered by the short
    /// token using ordinal comparison.
    /// </summary>
    public IReadOnlyList<Camera> Cameras => _cameras
        .Select(kv => _detection.TryGetValue(kv.Key, out var d) ? kv.Value with { Detection = d } : kv.Value)
        .OrderBy(c => c.Token, StringComparer.Ordinal)
        .ToList();

    public bool AnyLiveViewer => _cameras.Values.Any(c => c.LiveDemanded);

    public bool IsDisconnectedLongerThan(TimeSpan grace)
    {
        // An empty camera set counts as not disconnected.
        if (_cameras.IsEmpty) return false;
        var now = time.GetUtcNow().UtcDateTime;
        return _cameras.Values.All(c => !c.Connected && now - (c.LastConnectedUtc ?? _startedUtc) > grace);
    }

    /// <summary>
    /// Takes the first eight characters of the default GUID string, which is its first hex group.
    /// </summary>
    private static string Short(Guid g) => g.ToString()[..8];

    public sealed record Camera(
        string Token,
        bool Connected,
        DateTime? ConnectedSinceUtc,
        DateTime? LastConnectedUtc,
        bool LiveDemanded,
        CameraDetection? Detection = null);

    public sealed record CameraDetection(
        bool Requested,
        bool Running,
        double? IntervalSeconds,
        double? MinScore,
        long Analysed,
        double AverageMs,
        DateTime? LastAnalysedUtc,
        int LastObjectCount,
        long Failures,
        string? LastError,
        DateTime? LastErrorUtc);
}
