using System.Text.Json.Serialization;

namespace Cyrerix.Updater;

/// <summary>The host updater's visible status, which the viewer's /Updates page shows. Written by
/// cyrerix-updater.exe into the data directory's update folder; Cyrerix never writes it.</summary>
public sealed record UpdateStatus
{
    /// <summary>
    /// Defaults to Idle so a status file that omits the state reads as an idle updater rather than
    /// failing to deserialize.
    /// </summary>
    public UpdaterState State { get; init; } = UpdaterState.Idle;
    public string Role { get; init; } = "Server";
    public string Mode { get; init; } = "";
    /// <summary>
    /// Mode, Channel and Window default to empty strings, so a reader never sees null for them even
    /// when the updater leaves them out.
    /// </summary>
    public string Channel { get; init; } = "";
    public string Window { get; init; } = "";
    public string InstalledVersion { get; init; } = "";
    public string? AvailableVersion { get; init; }
    public string? AvailableNotes { get; init; }
    public bool AvailableLongMigration { get; init; }
    public string? Message { get; init; }
    public DateTime? LastCheckUtc { get; init; }
    public DateTime? NextCheckUtc { get; init; }
    /// <summary>
    /// Every field here is init-only, so each publish is a whole new snapshot written atomically,
    /// never a patch of the old one.
    /// </summary>
    public DateTime UpdatedUtc { get; init; }
    /// <summary>The version the operator approved, read back for the UI.</summary>
    public string? ApprovedVersion { get; init; }
    /// <summary>The version the operator skipped. Informational on the viewer.</summary>
    public string? SkippedVersion { get; init; }
    /// <summary>Versions that failed a health gate and stay blocked until the operator retries them.</summary>
    public IReadOnlyList<string> BadVersions { get; init; } = [];
    /// <summary>Newest-first ledger of applies and rollbacks, rendered by the /Updates page.</summary>
    public IReadOnlyList<UpdateHistoryEntry> History { get; init; } = [];
    /// <summary>When the current viewer wait opened. Null whenever no viewer wait is open.</summary>
    public DateTime? ViewerWaitStartedUtc { get; init; }
}
