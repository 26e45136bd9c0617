namespace Cyrerix.Models;

/// <summary>
/// One row of <see cref="AlarmCodeMap"/>: how an SIA or Contact ID code is classified. An alarm
/// may list its restore codes comma-separated in <paramref name="RestoredBy"/>; a restore names
/// the alarm it clears in <paramref name="RelatedAlarm"/>.
/// </summary>
public sealed record AlarmCodeEntry(
    EventDomain Domain,
    string Category,
    string EventType,
    EventNature Nature,
    EventSeverity Severity,
    string? RestoredBy = null,
    string? RelatedAlarm = null,
    bool IsVerifiedAlarm = false);
