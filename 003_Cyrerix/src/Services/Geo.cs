using System.Text.Json;
using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// Geofence geometry: whether a position lies inside a fence, the distance between two positions,
/// and the corners of a polygon fence (stored as a JSON array of [lat, lng] pairs).
/// </summary>
public static class Geo
{
    private const double EarthRadiusMeters = 6371008.8;

    /// <summary>The corners of a polygon fence, or null when the JSON is missing or not a list of [lat, lng] pairs.</summary>
    public static List<(double Lat, double Lng)>? ParsePolygon(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var pairs = JsonSerializer.Deserialize<double[][]>(json);
            if (pairs is null || pairs.Any(p => p is null || p.Length != 2)) return null;
            return pairs.Select(p => (p[0], p[1])).ToList();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the position is inside the fence. A polygon fence with a usable polygon (three
    /// corners or more) tests the polygon; anything else tests the circle around its centre.
    /// </summary>
    public static bool Contains(Geofence fence, double lat, double lng)
    {
        if (fence.Kind == GeofenceKind.Polygon && ParsePolygon(fence.PolygonJson) is { Count: >= 3 } corners)
            return InPolygon(corners, lat, lng);
        return DistanceMeters(fence.CenterLat, fence.CenterLng, lat, lng) <= fence.RadiusMeters;
    }

    // Ray casting on the plain lat/lng plane, which is exact enough at geofence sizes.
    private static bool InPolygon(List<(double Lat, double Lng)> corners, double lat, double lng)
    {
        var inside = false;
        for (int i = 0, j = corners.Count - 1; i < corners.Count; j = i++)
        {
            var (latI, lngI) = corners[i];
            var (latJ, lngJ) = corners[j];
            if ((latI > lat) != (latJ > lat)
                && lng < (lngJ - lngI) * (lat - latI) / (latJ - latI) + lngI)
                inside = !inside;
        }
        return inside;
    }

    // Great-circle (haversine) distance.
    internal static double DistanceMeters(double lat1, double lng1, double lat2, double lng2)
    {
        static double Rad(double deg) => deg * Math.PI / 180.0;
        var dLat = Rad(lat2 - lat1);
        var dLng = Rad(lng2 - lng1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
        return 2 * EarthRadiusMeters * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }
}
