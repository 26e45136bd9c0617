/*
 * Passes ArmingChange records, describing arming-profile changes, through an in-memory bounded
 * queue that is drained by a single reader.
 */
using System.Threading.Channels;
using Cyrerix.Models;

namespace Cyrerix.Services.Arming;

/// <summary>
/// An arming profile on a site changed.
/// </summary>
public sealed record ArmingChange(
    int TenantId,
    int SiteId,
    int ProfileId,
    string ProfileName,
    string EventType,
    int NormalizedEventId,
    DateTime At,
    string SiteName,
    int? CausedByRuleId);

public sealed class ArmingEventQueue
{
    /// <summary>
    /// Holds up to 1000 pending changes.
    /// </summary>
    private readonly Channel<ArmingChange> _channel = Channel.CreateBounded<ArmingChange>(
        new BoundedChannelOptions(1000) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });

    /// <summary>
    /// When the queue is full, TryWrite returns false instead of waiting, so the change is not
    /// queued.
    /// </summary>
    public bool TryEnqueue(ArmingChange change) => _channel.Writer.TryWrite(change);

    public bool TryRead(out ArmingChange change) => _channel.Reader.TryRead(out change!);

    public IAsyncEnumerable<ArmingChange> ReadAllAsync(CancellationToken ct) => _channel.Reader.ReadAllAsync(ct);
}
