using LiteDB;

namespace Cyrerix.Models;

/// <summary>
/// Stored in images.db — 1 GB max cap.
/// One image row per camera snapshot upload.
/// SensorName is denormalized so gallery queries never need a join.
/// </summary>
public class CameraImage
{
	/// <summary>
	/// LiteDB assigns the id on insert. Sibling detection and index documents reuse this value as
	/// their key.
	/// </summary>
	[BsonId(autoId: true)]
	public int Id { get; set; }
	public int SensorId { get; set; }
	public int SiteId { get; set; }
	public int TenantId { get; set; }
	public string SensorName { get; set; } = "";
	public DateTime Timestamp { get; set; } = DateTime.UtcNow;
	/// <summary>
	/// The full image bytes live inline in the document, which is why the projections leave this
	/// out.
	/// </summary>
	public byte[] Data { get; set; } = Array.Empty<byte>();
	/// <summary>
	/// Defaults to JPEG when the uploader does not set it.
	/// </summary>
	public string ContentType { get; set; } = "image/jpeg"; // "image/jpeg" or "image/png"
	public int Width { get; set; }
	public int Height { get; set; }
	public SensorType SensorType { get; set; }
}
