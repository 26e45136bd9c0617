using LiteDB;
using Microsoft.Extensions.Hosting;

namespace Cyrerix.Services;

/// <summary>Background warm-up of the image-rollup index so the first /Images visit doesn't pay the
/// whole rollup read. Any failure just leaves the cache to the old on-first-request behavior.</summary>
public sealed class BlobRollupWarmup(BlobStorageService blobs, ILogger<BlobRollupWarmup> log)
    : BackgroundService
{
    /// <summary>
    /// The work runs off the host's startup thread, so the host does not wait on the warm-up;
    /// passing CancellationToken.None means it is never cancelled before it starts.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.Run(() =>
    {
        try
        {
            // The stopping token is not passed to WarmUp, so shutdown ends the load only by
            // disposing the store, which the ObjectDisposedException handler below catches.
            var load = blobs.WarmUp();
            if (load is null) return; // nothing to load
            if (load.IndexRebuilt)
                log.LogInformation("Image rollup: rebuilt the image index and loaded {Images} image(s) of the last {Days} days in {Ms} ms",
                    load.Images, BlobStorageService.RollupSpan.Days, (long)load.Elapsed.TotalMilliseconds);
            else
                log.LogInformation("Image rollup: loaded {Images} image(s) of the last {Days} days in {Ms} ms",
                    load.Images, BlobStorageService.RollupSpan.Days, (long)load.Elapsed.TotalMilliseconds);
        }
        catch (ObjectDisposedException)
        {
            // The store was disposed during shutdown — nothing is lost.
            log.LogDebug("Image rollup warm-up stopped: the store is shutting down");
        }
        catch (Exception ex) when (ex is LiteException or IOException)
        {
            // Only storage and IO failures are logged and swallowed. Any other exception faults
            // the task, and the host's configured BackgroundService behavior then decides what
            // happens.
            log.LogWarning(ex, "Image rollup warm-up failed");
        }
    }, CancellationToken.None);
}
