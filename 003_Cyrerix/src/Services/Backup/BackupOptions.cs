using System.Globalization;
using Microsoft.Extensions.Configuration;

namespace Cyrerix.Services.Backup;

/// <summary>The nightly backup, section <c>Backup</c>.</summary>
public sealed class BackupOptions
{
    public const string Section = "Backup";

    /// <summary>The time of day a backup runs when <see cref="Time"/> is not HH:mm.</summary>
    public static readonly TimeOnly DefaultTime = new(3, 0);

    public bool Enabled { get; set; } = true;

    /// <summary>Where the sets go; relative paths resolve against the data directory, blank means "backups".</summary>
    public string? Path { get; set; }

    /// <summary>Server time of day, HH:mm.</summary>
    public string? Time { get; set; } = "03:00";

    /// <summary>How many complete sets are kept.</summary>
    public int Keep { get; set; } = 7;

    /// <summary>Whether the image store (blobs.db) is copied too.</summary>
    public bool IncludeBlobs { get; set; }

    /// <summary>Free space that must remain on the backup volume after the copy.</summary>
    public long MinFreeDiskMegabytes { get; set; } = 1024;

    /// <summary><see cref="Time"/> parsed; null when it is not HH:mm.</summary>
    public TimeOnly? TimeOfDay =>
        TimeOnly.TryParseExact(Time?.Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            ? at
            : null;

    /// <summary>A missing section gives the defaults.</summary>
    public static BackupOptions From(IConfiguration config) =>
        config.GetSection(Section).Get<BackupOptions>() ?? new BackupOptions();
}
