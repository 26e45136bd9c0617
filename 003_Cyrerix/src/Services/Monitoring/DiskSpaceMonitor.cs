using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Cyrerix.Services.Backup;

namespace Cyrerix.Services.Monitoring;

/// <summary>
/// Free space on the volume of the data directory, against <see cref="MonitoringOptions.MinFreeDiskMegabytes"/>:
/// below it the disk is Low, below a quarter of it Critical. A watermark of 0 switches the levels off.
/// </summary>
public sealed class DiskSpaceMonitor
{
    private readonly string _dataDir;

    public DiskSpaceMonitor(IConfiguration config, IHostEnvironment env)
        : this(DataPaths.DataDirFrom(config, env.ContentRootPath), MonitoringOptions.From(config).MinFreeDiskMegabytes)
    {
    }

    internal DiskSpaceMonitor(string dataDir, long minFreeMegabytes)
    {
        _dataDir = dataDir;
        ThresholdBytes = Math.Max(0, minFreeMegabytes) * 1024L * 1024L;
    }

    /// <summary>Free space below this is Low; 0 when the check is off.</summary>
    public long ThresholdBytes { get; }

    /// <summary>Free space below this is Critical.</summary>
    public long CriticalBytes => ThresholdBytes / 4;

    /// <summary>Free bytes on the data volume, or null when the platform cannot say.</summary>
    public long? FreeBytes() => BackupSet.FreeBytes(_dataDir);

    public (DiskLevel Level, long? FreeBytes) Check()
    {
        var free = FreeBytes();
        if (free is not { } bytes) return (DiskLevel.Unknown, null);
        if (ThresholdBytes == 0) return (DiskLevel.Ok, bytes);
        var level = bytes < CriticalBytes ? DiskLevel.Critical
            : bytes < ThresholdBytes ? DiskLevel.Low
            : DiskLevel.Ok;
        return (level, bytes);
    }

    public bool IsLow => Check().Level is DiskLevel.Low or DiskLevel.Critical;
}
