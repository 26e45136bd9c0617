using Cyrerix.Models;

namespace Cyrerix.Services.Detection;

/// <summary>
/// Which kinds of object each camera sees now, turned into changes: a group appears the first time a
/// result shows it, and clears once no result has shown it for the camera's quiet period – or for
/// the usual gap between its results, when that is longer, so a slow stream is not read as an empty
/// scene. A result that may not clear (a pushed picture) only refreshes what it shows; a camera whose
/// results stop is cleared by <see cref="Sweep"/>. Used from one worker only, so it takes no locks.
/// </summary>
internal sealed class DetectionTracker(TimeProvider clock)
{
    private readonly Dictionary<int, Camera> _cameras = new();

    /// <summary>The cameras with tracking state (a copy, so they can be forgotten while enumerating).</summary>
    public IReadOnlyList<int> Sensors => _cameras.Keys.ToList();

    private DateTime Now => clock.GetUtcNow().UtcDateTime;

    /// <summary>Takes one result's groups and returns what appeared and what cleared with it.</summary>
    public Change Observe(int sensorId, IEnumerable<DetectionGroup> groups, int clearAfterSeconds, bool mayClear, double usualGapSeconds)
    {
        if (!_cameras.TryGetValue(sensorId, out var camera))
            _cameras[sensorId] = camera = new Camera();

        var now = Now;
        camera.Quiet = TimeSpan.FromSeconds(Math.Max(clearAfterSeconds, usualGapSeconds));

        var appeared = new List<DetectionGroup>();
        foreach (var group in DetectionGroups.Normalise(groups))
        {
            if (!camera.LastSeen.ContainsKey(group))
                appeared.Add(group);
            camera.LastSeen[group] = now;
        }

        var cleared = mayClear ? Expire(camera, now) : [];
        return new Change(sensorId, appeared, cleared);
    }

    /// <summary>The groups whose quiet period ran out without a result, per camera.</summary>
    public IReadOnlyList<Change> Sweep()
    {
        var now = Now;
        var changes = new List<Change>();
        foreach (var (sensorId, camera) in _cameras)
        {
            var cleared = Expire(camera, now);
            if (cleared.Count > 0)
                changes.Add(new Change(sensorId, [], cleared));
        }
        return changes;
    }

    /// <summary>Drops a camera's state without raising anything.</summary>
    public void Forget(int sensorId) => _cameras.Remove(sensorId);

    private static List<DetectionGroup> Expire(Camera camera, DateTime now)
    {
        var cleared = camera.LastSeen
            .Where(seen => now - seen.Value >= camera.Quiet)
            .Select(seen => seen.Key)
            .Order()
            .ToList();
        foreach (var group in cleared)
            camera.LastSeen.Remove(group);
        return cleared;
    }

    private sealed class Camera
    {
        /// <summary>The groups present now, with when a result last showed each.</summary>
        public readonly Dictionary<DetectionGroup, DateTime> LastSeen = new();

        public TimeSpan Quiet;
    }

    /// <summary>What changed for one camera; either list may be empty.</summary>
    public sealed record Change(int SensorId, IReadOnlyList<DetectionGroup> Appeared, IReadOnlyList<DetectionGroup> Cleared);
}
