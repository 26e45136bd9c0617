namespace Cyrerix.Models;

/// <summary>
/// One received request as it came in: remote address, method, path, headers and body, linked to the typed record
/// created from it where there is one.
/// </summary>
public class RawRequest
{
    /// <summary>
    /// Audit row for each received request; the link IDs below stay null when no typed record was
    /// made.
    /// </summary>
    public int Id { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string RemoteIp { get; set; } = "";
    public string Method { get; set; } = "";
    public string Path { get; set; } = "";
    public string Headers { get; set; } = "";
    public string Body { get; set; } = "";   // full request body, not capped

    /// <summary>The client the request was attributed to, if any.</summary>
    public string? Client { get; set; }

    /// <summary>
    /// Each link points at the record made from this request; usually at most one is set.
    /// </summary>
    public int? SensorReadingId { get; set; }

    public int? CameraImageId { get; set; }

    public int? PersonEventId { get; set; }

    /// <summary>
    /// Set when the request was mapped into a NormalizedEvent.
    /// </summary>
    public int? NormalizedEventId { get; set; }
}
