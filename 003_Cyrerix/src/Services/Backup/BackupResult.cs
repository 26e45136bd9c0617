namespace Cyrerix.Services.Backup;

/// <summary>What one backup run produced, for the log line and the status page.</summary>
/// <param name="Folder">The backup directory that was created.</param>
/// <param name="Bytes">Total size of its files.</param>
/// <param name="Manifest">The manifest that was written into it.</param>
public sealed record BackupResult(string Folder, long Bytes, BackupManifest Manifest);
