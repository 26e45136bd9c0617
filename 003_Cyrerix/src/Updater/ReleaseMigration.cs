using System.Text.Json.Serialization;

namespace Cyrerix.Updater;

/// <summary>
/// Migration flags a release carries.
/// </summary>
public sealed record ReleaseMigration(
    [property: JsonPropertyName("long")] bool Long = false,
    [property: JsonPropertyName("backupBlobs")] bool BackupBlobs = false);
