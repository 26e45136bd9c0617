namespace Cyrerix.Models;

/// <summary>
/// Projection used by the hub and management APIs — everything
/// except the Data byte blob.
/// </summary>
public record CameraImageInfo(
	int Id, int SensorId, int SiteId, int TenantId,
	string SensorName, DateTime Timestamp, int Width, int Height);
