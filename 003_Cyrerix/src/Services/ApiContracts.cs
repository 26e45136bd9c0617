namespace Cyrerix.Services;

// Shared JSON shapes for the monitoring API.

// Summary list item. Token is intentionally absent — it stays server-side
// (per-site agent identity).
public sealed record ApiSiteSummary(int Id, string Name, string? Description, DateTime CreatedAt, int SensorCount);

/// <summary>
/// Wrapper object rather than a bare array, so the list response is a JSON object and more
/// top-level fields can be added later without breaking clients that read Sites.
/// </summary>
public sealed record ApiSiteList(IReadOnlyList<ApiSiteSummary> Sites);

// Sensor detail within a site. Created tells whether the sensor row was
// just inserted by this request (true) or already existed (false).
public sealed record ApiSensor(
    int Id,
    string Name,
    int Type,
    string TypeName,
    string Unit,
    string Status,
    DateTime LastSeen,
    Guid Token,
    bool? Created = null);

// Site detail with nested sensors.
public sealed record ApiSiteDetail(
    int Id,
    string Name,
    string? Description,
    DateTime CreatedAt,
    IReadOnlyList<ApiSensor> Sensors);

// Body for the ensure call — create-or-get one site plus zero-or-more sensors.
public sealed record EnsureSiteRequest(
    string Name,
    string? Description,
    IReadOnlyList<EnsureSensorRequest> Sensors);

// Sensor spec within an ensure call. Type = int.
public sealed record EnsureSensorRequest(string Name, int? Type, string? Description);
