/*
 * Declares immutable records for ingest input and for the numeric, image, person, raw-accepted,
 * error and event-code replies.
 */
namespace Cyrerix.Frontends;

/// <summary>
/// Every field defaults to null, so any subset may be given; the record enforces no required
/// combination.
/// </summary>
public record IngestJsonRequest(
    double? Value = null,
    string? EventType = null,
    double? Latitude = null,
    double? Longitude = null,
    string? DeviceInfo = null,
    string? ImageData = null,
    string? EventCode = null,
    string? Unit = null
);

public record IngestResponse(
    int SensorId,
    string SensorName,
    double Value,
    DateTime Timestamp
);

public record IngestImageResponse(
    int SensorId,
    string SensorName,
    int Width,
    int Height,
    DateTime Timestamp
);

/// <summary>
/// Coordinates stay nullable here, unlike the other replies' required values.
/// </summary>
public record IngestPersonResponse(
    int PersonId,
    string PersonName,
    string EventType,
    double? Latitude,
    double? Longitude,
    DateTime Timestamp
);

public record IngestRawAccepted(bool Accepted, DateTime Timestamp);

public record IngestError(string Error);

public record SensorEventCodesResponse(
    string SensorType,
    IReadOnlyList<string> ValidEventCodes
);
