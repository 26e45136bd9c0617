using Microsoft.Extensions.Logging;

namespace Cyrerix.Services;

/// <summary>
///   Readings bucketed hour by hour over the last fifteen days.
/// </summary>
public sealed class SiteCountCache : SiteBucketCache
{
    /// <summary>
    /// With hourly slots the base picks 13-character keys and hour-aligned slot starts.
    /// </summary>
    public SiteCountCache(ILogger<SiteCountCache>? log = null)
        : base(TimeSpan.FromDays(15), TimeSpan.FromHours(1), () => DateTime.UtcNow, log)
    { }
}
