/*
 * Defines immutable positional records that carry sensor lines and alarm panel rows.
 */
using Cyrerix.Data;
using Cyrerix.Models;
using Microsoft.EntityFrameworkCore;

namespace Cyrerix.Services;

public sealed record DeviceSensorLine(
    int Id, int DeviceId, string Name, SensorType Type, double? CurrentValue,
    string Unit, string Feature, bool HasLimits = false);

/// <summary>
/// SiteId and SiteName are both nullable, so a panel row may have no site.
/// </summary>
public sealed record AlarmPanelRow(
    int Id, string Name, string? Description, string? AccountCode, SensorStatus Status,
    DateTime LastSeen, int? SiteId, string? SiteName, int ZoneCount);
