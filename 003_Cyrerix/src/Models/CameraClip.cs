namespace Cyrerix.Models;

/// <summary>
/// Metadata row for a stored camera clip. The actual MP4 sits in
/// storage at <see cref="StorageKey"/>.
///
/// A row goes through a small lifecycle: queued (Pending) → recorder
/// grabs it (Recording) → uploaded to storage → Completed (or Failed
/// with the reason in <see cref="Note"/>).
/// </summary>
public class CameraClip
{
	public int Id { get; set; }

	public required int TenantId { get; set; }

	public required int SensorId { get; set; }

	/// <summary>
	/// No initialiser, so a new row takes the enum's zero member.
	/// </summary>
	public ClipStatus Status { get; set; }

	public ClipSource Source { get; set; }

	/// <summary>
	/// The requested window, kept apart from the actual start recorded later in StartUtc.
	/// </summary>
	public required DateTime RequestedStartUtc { get; set; }

	public required DateTime RequestedEndUtc { get; set; }

	/// <summary>Actual recording start, populated once Recording completes.</summary>
	public DateTime? StartUtc { get; set; }

	/// <summary>
	/// Null until a recording finishes.
	/// </summary>
	public int? DurationMs { get; set; }

	/// <summary>
	/// Zero, not null, until the clip has been uploaded.
	/// </summary>
	public long SizeBytes { get; set; }

	/// <summary>
	/// Opaque key against <c>Cyrerix.Platform.Services.Storage.IClipStorage</c>.
	/// Null until the recorder finishes.
	/// </summary>
	public string? StorageKey { get; set; }

	public string? VideoCodec { get; set; }

	/// <summary>
	/// Optional reference to a <see cref="CameraImage"/> used as the clip's poster frame.
	/// </summary>
	public int? PosterImageId { get; set; }

	/// <summary>Free-form note — usually a failure reason.</summary>
	public string? Note { get; set; }

	/// <summary>
	/// Set from the server clock when the object is built. A row loaded from the database keeps its
	/// stored value.
	/// </summary>
	public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

	public DateTime? CompletedAt { get; set; }
}
