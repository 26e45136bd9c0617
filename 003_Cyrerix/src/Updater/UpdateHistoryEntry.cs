using System.Text.Json;

namespace Cyrerix.Updater;

/// <summary>
/// One record per pull, success or not, for an operator reconstructing what the machine did.
/// </summary>
public sealed record UpdateHistoryEntry(
    DateTime AtUtc,
    string FromVersion,
    string ToVersion,
    string Outcome,
    string? Message);
