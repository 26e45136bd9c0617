using System.Text;
using Microsoft.Extensions.Hosting;

namespace Cyrerix.Services.Backup;

/// <summary>
/// Marks the data directory as owned by a running server: holds <c>cyrerix.lock</c> with an exclusive
/// lock from host start until it stops, so <c>--restore</c> can see that a server is using the directory.
/// </summary>
public sealed class DataDirectoryLock : IHostedService, IDisposable
{
    /// <summary>The lock file in the data directory.</summary>
    public const string FileName = "cyrerix.lock";

    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly IHostEnvironment _env;
    private readonly ILogger<DataDirectoryLock> _log;
    private FileStream? _held;

    public DataDirectoryLock(Microsoft.Extensions.Configuration.IConfiguration config, IHostEnvironment env,
        ILogger<DataDirectoryLock> log)
    {
        _config = config;
        _env = env;
        _log = log;
    }

    /// <summary>
    /// The lock file in <paramref name="dataDir"/>, held exclusively for the life of the stream; null
    /// when another process holds it. A running host holds the same file for its whole life, so this
    /// returning null is what lets <c>--restore</c> refuse to write under a server.
    /// </summary>
    /// <param name="dataDir">The data directory to lock.</param>
    /// <returns>The open stream, or null when the lock is taken.</returns>
    public static FileStream? TryAcquire(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        try
        {
            // FileShare.None is the lock itself. Another holder makes this open throw IOException,
            // which turns into null.
            var fs = new FileStream(Path.Combine(dataDir, FileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                // Truncating first keeps a shorter pid from leaving digits of an older one.
                fs.SetLength(0);
                fs.Write(Encoding.ASCII.GetBytes(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                fs.Flush();
            }
            catch (IOException)
            {
                // Writing the pid is a convenience for the operator; the lock is the lock.
            }
            // The caller owns the stream; disposing it releases the lock.
            return fs;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>Take the lock. A lock held by another process, or a data directory that cannot be
    /// written, is logged as a warning rather than failing startup.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        var dir = DataPaths.DataDirFrom(_config, _env.ContentRootPath);
        try
        {
            // An I/O conflict comes back as null. An access error is caught below, so startup
            // never fails here.
            _held = TryAcquire(dir);
            if (_held is null)
                _log.LogWarning("{File} in {Dir} is held by another process: a second server or a restore " +
                                "is using this data directory", FileName, dir);
        }
        catch (UnauthorizedAccessException ex)
        {
            _log.LogWarning(ex, "Could not take {File} in {Dir}; --restore will not see this server as running",
                FileName, dir);
        }
        return Task.CompletedTask;
    }

    /// <summary>Release the lock file.</summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    /// <summary>Close the lock file, releasing the lock.</summary>
    public void Dispose()
    {
        // Disposal is idempotent: StopAsync and host disposal may both call it.
        _held?.Dispose();
        _held = null;
    }
}
