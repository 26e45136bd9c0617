/*
 * Contract for a clip stream read as byte chunks that can be extended or cancelled, and that
 * reports its outcome, reason, byte count and duration.
 */
namespace Cyrerix.Edge;

public interface IClipTap
{
    TimeSpan Lead { get; }

    void ExtendTo(TimeSpan fromNow);

    IAsyncEnumerable<byte[]> ReadAllAsync(CancellationToken ct);

    void Cancel();

    ClipTapOutcome Outcome { get; }

    string Reason { get; }

    long Bytes { get; }

    TimeSpan Duration { get; }
}
