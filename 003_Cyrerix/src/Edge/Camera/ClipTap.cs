using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Cyrerix.Edge.Camera;

/// <summary>
/// The contiguous MPEG-TS stream around what a clip decided to save: the pre-roll, then the chunks
/// arriving while the clip is open. Each chunk is tagged with its arrival tick, so the clip's duration
/// is measured from its first chunk.
/// <para>
/// The clip ends when a chunk arrives past its end — its opening plus its length as extended, never
/// past its longest length — or when it is cancelled or truncated. What is recording pushes into the
/// queue; a queue grown past its byte limit means the clip could not be written fast enough, and the
/// tap ends as an overflow rather than falsely complete.
/// </para>
/// </summary>
internal sealed class ClipTap : IClipTap
{
  internal const string OverflowReason = "the clip could not be written fast enough";
  internal const string CancelledReason = "the clip was cancelled";

  /// <summary>
  /// Unbounded on purpose: the byte budget is enforced in Offer, so TryWrite always succeeds until
  /// the writer is completed.
  /// </summary>
  private readonly Channel<Item> _queue = Channel.CreateUnbounded<Item>();
  private readonly Lock _sync = new();
  private readonly Func<long> _clock;
  private readonly long _maxQueuedBytes;
  private readonly long _capTick;

  private long _endTick;
  private long _queuedBytes;
  private long _bytes;
  private long _durationMs;
  private int _reading;
  private bool _received;
  private volatile ClipTapOutcome _outcome = ClipTapOutcome.Running;
  private volatile string? _reason;

  internal ClipTap(
    Func<long> clock,
    long openTick,
    long? firstTick,
    TimeSpan until,
    TimeSpan maxClip,
    long maxQueuedBytes)
  {
    _clock = clock;
    _maxQueuedBytes = maxQueuedBytes;
    // The cap counts from the first pre-roll chunk when there is one, so pre-roll eats into the
    // longest length; e.g. first 1000, open 4000, max 30 s gives cap 31000.
    _capTick = (firstTick ?? openTick) + Ms(maxClip);
    // The initial end never passes the cap; with open 4000 and until 10 s the end is 14000.
    _endTick = Math.Min(openTick + Ms(until), _capTick);
    // Pre-roll length as ticks treated as milliseconds; open 4000, first 1000 gives 3 s.
    Lead = firstTick is long start ? TimeSpan.FromMilliseconds(openTick - start) : TimeSpan.Zero;
  }

  /// <summary>The pre-roll in the stream: from its first frame to the moment the clip opened.</summary>
  public TimeSpan Lead { get; }

  /// <summary>How it ended — <see cref="ClipTapOutcome.Running"/> until it has.</summary>
  public ClipTapOutcome Outcome => _outcome;

  /// <summary>Set when the outcome says why.</summary>
  public string? Reason => _reason;

  public long Bytes => Interlocked.Read(ref _bytes);
  public TimeSpan Duration => TimeSpan.FromMilliseconds(Interlocked.Read(ref _durationMs));

  /// <summary>Still taking data.</summary>
  internal bool IsRunning => _outcome == ClipTapOutcome.Running;

  /// <summary>
  /// Whether the stream has produced anything yet — read behind the same lock Offer writes it behind.
  /// </summary>
  internal bool HasData
  {
    get
    {
      lock (_sync)
      {
        return _received;
      }
    }
  }

  /// <summary>What is waiting to be written — observability for the overload path.</summary>
  internal long QueuedBytes => Interlocked.Read(ref _queuedBytes);

  public void ExtendTo(TimeSpan fromNow)
  {
    lock (_sync)
    {
      if (_outcome != ClipTapOutcome.Running)
      {
        return;
      }

      // Extending only ever moves the end later, and never past the cap, so a shorter request
      // cannot cut a clip already extended.
      _endTick = Math.Min(Math.Max(_endTick, _clock() + Ms(fromNow)), _capTick);
    }
  }

  public void Cancel()
  {
    lock (_sync)
    {
      End(ClipTapOutcome.Cancelled, CancelledReason);
    }
  }

  /// <summary>
  /// One sample, offered under the lock so it cannot race the other chunk callback or the cap.
  /// False once the tap has ended — including the moment this very chunk ended it, past the end.
  /// </summary>
  internal bool Offer(byte[] chunk, long tick)
  {
    lock (_sync)
    {
      if (_outcome != ClipTapOutcome.Running)
      {
        return false;
      }

      // The first chunk past the end completes the clip and is itself not queued; chunks already
      // queued still get written.
      if (tick > _endTick)
      {
        End(ClipTapOutcome.Complete, null);
        return false;
      }

      // A chunk that would push the backlog past the limit ends the tap instead of blocking the
      // recording thread.
      if (Interlocked.Read(ref _queuedBytes) + chunk.Length > _maxQueuedBytes)
      {
        End(ClipTapOutcome.Overflow, OverflowReason);
        return false;
      }

      Interlocked.Add(ref _queuedBytes, chunk.Length);
      _queue.Writer.TryWrite(new Item(chunk, tick));
      _received = true;
      return true;
    }
  }

  internal void Truncate(string reason)
  {
    lock (_sync)
    {
      End(ClipTapOutcome.Truncated, reason);
    }
  }

  public async IAsyncEnumerable<byte[]> ReadAllAsync([EnumeratorCancellation] CancellationToken ct)
  {
    // A second reader would split the queue's items between two writers, so only the first call
    // may read.
    if (Interlocked.Exchange(ref _reading, 1) != 0)
    {
      throw new InvalidOperationException("A clip tap can be read only once.");
    }

    long? firstTick = null;
    var enumerator = _queue.Reader.ReadAllAsync(ct).ConfigureAwait(false).GetAsyncEnumerator();
    try
    {
      while (true)
      {
        bool more;
        more = await enumerator.MoveNextAsync();

        if (!more)
        {
          break;
        }

        var (data, tick) = enumerator.Current;
        // Decremented before the outcome check so the backlog count stays right even for items
        // read after a cancel.
        Interlocked.Add(ref _queuedBytes, -data.Length);

        // A clip another thread already ended — a Cancel, an overflow the recording thread ruled —
        // is over; what is still queued is someone else's outcome.
        if (_outcome is ClipTapOutcome.Cancelled or ClipTapOutcome.Overflow)
        {
          break;
        }

        if (firstTick is null)
        {
          firstTick ??= tick;
        }

        Interlocked.Add(ref _bytes, data.Length);
        // Duration runs from the first chunk read, so it is zero after one chunk.
        Interlocked.Exchange(ref _durationMs, tick - firstTick.Value);

        yield return data;
      }
    }
    finally
    {
      await enumerator.DisposeAsync();
    }
  }

  private void End(ClipTapOutcome outcome, string? reason)
  {
    // The first ending wins; later Cancel, Truncate or a late chunk leave outcome and reason
    // unchanged.
    if (_outcome != ClipTapOutcome.Running)
    {
      return;
    }

    // Reason is set before outcome so a reader seeing a final outcome also sees its reason.
    _reason = reason;
    _outcome = outcome;
    _queue.Writer.TryComplete();

    // What is already queued is written out: the clip ends where it has been asked to. An
    // overflow or a cancel drops it, because there is nothing honest left to add.
    if (outcome is ClipTapOutcome.Overflow or ClipTapOutcome.Cancelled)
    {
      while (_queue.Reader.TryRead(out var item))
      {
        Interlocked.Add(ref _queuedBytes, -item.Data.Length);
      }
    }
  }

  /// <summary>
  /// Negative spans count as zero, so an end or extension never moves before the given tick.
  /// </summary>
  private static long Ms(TimeSpan span) => Math.Max(0L, span.Ticks / TimeSpan.TicksPerMillisecond);

  private readonly record struct Item(byte[] Data, long Tick);
}
