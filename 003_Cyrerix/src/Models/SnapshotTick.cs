namespace Cyrerix.Models;

/// <summary>A snapshot in the timeline scrubber's trail: when it was taken and, when it was searched, which objects were detected
/// ("car(99%), person(95%)").</summary>
public readonly record struct SnapshotTick(DateTime Time, int ImageId, IReadOnlyList<string>? Objects = null)
{
    /// <summary>Whether the snapshot lists at least one detected object (an unsearched snapshot has no list at all).</summary>
    public bool HasObjects => Objects is { Count: > 0 };
}
