namespace Cyrerix.Services.Backup;

/// <summary>One file of a backup set.</summary>
/// <param name="Path">Relative to the set's folder, with forward slashes.</param>
/// <param name="Size">Length in bytes.</param>
/// <param name="Sha256">SHA-256 of the contents, hex.</param>
public sealed record BackupFileEntry(string Path, long Size, string Sha256);
