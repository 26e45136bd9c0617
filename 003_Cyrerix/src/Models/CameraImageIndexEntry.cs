using LiteDB;

namespace Cyrerix.Models;

/// <summary>
/// Metadata-only rows for a per-site camera image index ("{SiteId}.db").
/// Avoids loading multi-MB Data blobs during snapshot pagination.
/// DateTime matches CameraImage.Timestamp exactly so inclusive <= range boundaries
/// never miss rows due to millisecond trimming.
/// </summary>
public sealed class CameraImageIndexEntry
{
	/// <summary>
	/// The key is the image id, so each image has at most one index entry per file.
	/// </summary>
	[BsonId(autoId: false)]
	public int ImageId { get; set; }
	public int SiteId { get; set; }
	public int SensorId { get; set; }
	/// <summary>
	/// Must be copied unchanged from the image so that range queries agree.
	/// </summary>
	public DateTime Timestamp { get; set; }
}
