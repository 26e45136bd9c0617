namespace Cyrerix.Services.Arming;

/// <summary>
/// An edge-local image of one <see cref="Cyrerix.Models.ArmingProfile"/> — the fields the
/// edge needs to enforce it and to hand it to the panels, detached from the EF entity and
/// read-only once built.
/// </summary>
public sealed partial record CachedProfile(
    int Id,
    int TenantId,
    int SiteId,
    string Name,
    bool AllowBypass,
    DateTime? ArmedAt,
    string? ArmedBy,
    IReadOnlySet<int> SensorIds,
    IReadOnlySet<int> BypassedSensorIds)
{
    public bool IsArmed => ArmedAt != null;

    /// <summary>The one rule the edge enforces: in the profile, armed, and not bypassed.</summary>
    public bool Guards(int sensorId) => IsArmed && SensorIds.Contains(sensorId) && !BypassedSensorIds.Contains(sensorId);
}
