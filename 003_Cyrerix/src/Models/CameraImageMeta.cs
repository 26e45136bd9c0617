namespace Cyrerix.Models;

/// <summary>Lightweight projection used by retention logic — no Data blob.</summary>
public record CameraImageMeta(int Id, int SensorId, DateTime Timestamp);
