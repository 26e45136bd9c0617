using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>A site's identity for list grouping/filtering/sorting: id plus display name.</summary>
public sealed record SiteRef(int Id, string Name);

/// <summary>
/// One display row for the unified sensor list — site-owned and standalone sensors alike.
/// For standalone sensors <c>SiteId</c>/<c>SiteName</c> are null.
/// </summary>
/// <param name="HasLimits">True when the sensor has limits set — the <c>has-limit</c>
/// filter chip's discriminator.</param>
public sealed record SensorListRow(
    int Id,
    string Name,
    int? SiteId,
    string? SiteName,
    SensorType Type,
    SensorStatus Status,
    double? CurrentValue,
    string? Unit,
    DateTime LastSeen,
    bool HasLimits = false);
