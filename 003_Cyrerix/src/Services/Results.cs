using System;

namespace Cyrerix.Services;

/// <summary>
/// Result of an image ingest operation.
/// </summary>
/// <param name="SensorId">The sensor identifier.</param>
/// <param name="SensorName">The sensor name.</param>
/// <param name="Width">Image width in pixels.</param>
/// <param name="Height">Image height in pixels.</param>
/// <param name="Timestamp">Image timestamp.</param>
/// <param name="Error">Error code if ingest failed, null on success.</param>
/// <param name="ErrorDetail">Additional error details for logging.</param>
public record ImageIngestResult(
    int SensorId,
    string SensorName,
    int Width,
    int Height,
    DateTime Timestamp,
    ImageIngestError? Error = null,
    string? ErrorDetail = null)
{
    /// <summary>
    /// True when ingest succeeded.
    /// </summary>
    public bool Success => Error is null;
}

/// <summary>
/// Result of a sensor ingest operation.
/// </summary>
/// <param name="SensorId">The sensor identifier.</param>
/// <param name="SensorName">The sensor name.</param>
/// <param name="Value">The sensor value from the payload.</param>
/// <param name="Timestamp">Event timestamp.</param>
/// <param name="Error">Error code if ingest failed, null on success.</param>
/// <param name="ErrorDetail">Additional error details for logging.</param>
public record SensorIngestResult(
    int SensorId,
    string SensorName,
    double Value,
    DateTime Timestamp,
    SensorIngestError? Error = null,
    string? ErrorDetail = null)
{
    /// <summary>
    /// True when ingest succeeded.
    /// </summary>
    public bool Success => Error is null;
}

/// <summary>
/// Result of a person ingest operation.
/// </summary>
/// <param name="PersonId">The person identifier.</param>
/// <param name="PersonName">The person name.</param>
/// <param name="EventType">Event type code.</param>
/// <param name="Latitude">GPS latitude, null if not provided.</param>
/// <param name="Longitude">GPS longitude, null if not provided.</param>
/// <param name="Timestamp">Event timestamp.</param>
/// <param name="Error">Error code if ingest failed, null on success.</param>
/// <param name="ErrorDetail">Additional error details for logging.</param>
public record PersonIngestResult(
    int PersonId,
    string PersonName,
    string EventType,
    double? Latitude,
    double? Longitude,
    DateTime Timestamp,
    PersonIngestError? Error = null,
    string? ErrorDetail = null)
{
    /// <summary>
    /// True when ingest succeeded.
    /// </summary>
    public bool Success => Error is null;
}
