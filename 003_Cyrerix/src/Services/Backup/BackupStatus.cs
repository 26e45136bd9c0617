namespace Cyrerix.Services.Backup;

/// <summary>How the scheduled backups have gone, as <see cref="BackupStatusStore"/> keeps it.</summary>
public sealed record BackupStatus(
    DateTime? LastAttemptUtc = null,
    DateTime? LastSuccessUtc = null,
    string? LastError = null,
    string? LastSkipped = null,
    string? LastBackupPath = null,
    long? LastBackupBytes = null,
    DateTime? LiveCheckUtc = null,
    string? LiveCheck = null);
