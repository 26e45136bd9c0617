using LiteDB;

namespace Cyrerix.Models;

/// <summary>
/// Detection payload for a camera image, stored in a sibling detections.db.
/// Kept out of CameraImage.Data so lightweight queries never pull large JSON blobs.
/// Written by the agent after object detection runs on an uploaded frame.
/// </summary>
public sealed class CameraImageDetections
{
	/// <summary>Matches CameraImage.Id — the LiteDB document key in this file.</summary>
	[BsonId(autoId: false)]
	public int ImageId { get; set; }
	public int SensorId { get; set; }
	public int TenantId { get; set; }
	public DateTime Timestamp { get; set; }
	public string ModelId { get; set; } = "";
	/// <summary>
	/// Empty when detection found nothing.
	/// </summary>
	public List<CameraImageDetection> Items { get; set; } = new();
}

/// <summary>Single detected object within a frame.</summary>
public sealed class CameraImageDetection
{
	public int ClassId { get; set; }
	public string Label { get; set; } = "";
	/// <summary>
	/// Corner coordinates of the bounding box follow. Their units are whatever the detection writer
	/// uses.
	/// </summary>
	public float Score { get; set; }
	public float X1 { get; set; }
	public float Y1 { get; set; }
	public float X2 { get; set; }
	public float Y2 { get; set; }
}
