namespace Cyrerix.Models;

/// <summary>
/// Fully normalized, protocol-agnostic output row for an alarm event.
/// The raw code lists are kept alongside the collapsed event type so rules
/// can still match specifically on trigger vs restore vs other codes.
/// </summary>
public record NormalizedRow(
    string EventType,
    EventDomain Domain,
    EventSeverity MaxSeverity,
    bool IsVerified,
    IReadOnlyList<string> SiaTriggerCodes,
    IReadOnlyList<(string Code, string Qualifier)> SiaRestoreCodes,
    IReadOnlyList<(string Code, EventNature Nature)> SiaOtherCodes,
    IReadOnlyList<int> CidCodes);
