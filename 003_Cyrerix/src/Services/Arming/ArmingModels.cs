using Cyrerix.Models;

namespace Cyrerix.Services.Arming;

/// <summary>One sensor on an arming profile, as shown on the Arming page / checklist.</summary>
public sealed record ArmingMember(int SensorId, string Name, SensorType Type, ArmingSensorState State, bool Bypassed);

/// <summary>The whole profile as the Arming page / checklist sees it.</summary>
public sealed record ArmingProfileView(
    int Id, int SiteId, string Name, bool AllowBypass,
    DateTime? ArmedAt, string? ArmedBy,
    IReadOnlyList<ArmingMember> Members)
{
    public bool IsArmed => ArmedAt != null;

    /// <summary>
    /// Both counts rescan Members on every read. A sensor that is open and bypassed counts in both,
    /// so the two figures can overlap and need not add up to Members.Count.
    /// </summary>
    public int OpenCount     => Members.Count(m => m.State == ArmingSensorState.Open);
    public int BypassedCount => Members.Count(m => m.Bypassed);
}

/// <summary>A sensor a profile can be built from, for the Arming page's picker.</summary>
public sealed record EligibleSensor(int Id, string Name, SensorType Type, int? ZoneId);
