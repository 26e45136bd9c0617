using Cyrerix.Models;

namespace Cyrerix.Services.Detection;

/// <summary>
/// Applies a camera's <see cref="DetectionSpec"/> to a model's findings: the object's kind must be one
/// the camera watches for, its score must reach the minimum, and when the camera has regions its foot
/// point (bottom centre of the box) must lie in at least one of them.
/// </summary>
public static class RegionFilter
{
    public static IReadOnlyList<FilteredDetection> Apply(IReadOnlyList<Detection> items, DetectionSpec spec)
    {
        var kept = new List<FilteredDetection>();
        foreach (var item in items)
        {
            if (item.Score < spec.MinScore || DetectionGroups.Of(item.Label) is not { } group || !spec.Groups.Contains(group))
                continue;
            var regions = RegionsOf(item, spec.Regions);
            if (spec.Regions.Count == 0 || regions.Count > 0)
                kept.Add(new FilteredDetection(item, regions));
        }
        return kept;
    }

    /// <summary>The names of the regions the detection's foot point lies in, in the regions' order.</summary>
    public static IReadOnlyList<string> RegionsOf(Detection detection, IReadOnlyList<DetectionRegion> regions)
    {
        var (x, y) = detection.Foot;
        return regions.Where(r => Contains(r.Points, x, y)).Select(r => r.Name).ToList();
    }

    /// <summary>Even-odd ray casting; the corners are in the same 0–1 image frame as the point.</summary>
    private static bool Contains(IReadOnlyList<DetectionPoint> polygon, double x, double y)
    {
        var inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var (a, b) = (polygon[i], polygon[j]);
            if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }
}
