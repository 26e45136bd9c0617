/*
 * Geofence shapes: Circle (0) or Polygon (1).
 */
namespace Cyrerix.Models;

public enum GeofenceKind
{
    Circle = 0,
    Polygon = 1,
}
