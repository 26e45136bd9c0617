using System.Diagnostics.CodeAnalysis;

namespace Cyrerix.Edge.Camera;

/// <summary>
///     A rolling record of the most recent <c>ClipRingOptions.Window</c> of camera chunks,
///     also bounded by <c>ClipRingOptions.MaxBytes</c>.
/// </summary>
/// <remarks>
///     The ring does no decoding: it keeps the encoded chunks themselves, each stamped
///     with a monotonic tick, and fans new chunks out to open taps.
/// </remarks>
sealed class ClipRing : IDisposable
{
    /// <summary>
    ///     The reason a tap carries when the ring itself ends it because the camera was
    ///     stopped or the ring was disposed.
    /// </summary>
    internal const string StoppedReason = "camera stopped";

    /// <summary>
    ///     The reason a tap carries when clip recording was switched back off.
    /// </summary>
    internal const string SwitchedOffReason = "clip recording switched off";

    /// <summary>
    ///     The reason a tap carries when <see cref="BeginRun" /> ends it because the
    ///     camera stream restarted.
    /// </summary>
    internal const string RestartedReason = "the camera stream restarted";

    readonly Func<long> _clock;
    readonly Deque<Entry> _entries = new(256);
    readonly Deque<long> _keyframes = new(16);
    readonly Lock _sync = new();
    readonly List<ClipTap> _taps = [];
    ClipRingOptions _options;
    long _firstSeq;
    long _bytes;
    long _capTrims;
    bool _disposed;

    public ClipRing(ClipRingOptions options, Func<long>? clockMs = null)
    {
        _options = Validate(options);
        // The default clock is monotonic milliseconds, the same unit the window and lead are
        // converted into.
        _clock = clockMs ?? (() => Environment.TickCount64);
    }

    /// <summary>The options currently in force.</summary>
    internal ClipRingOptions Options
    {
        get
        {
            using Lock.Scope _ = _sync.EnterScope();
            return _options;
        }
    }

    internal int Count
    {
        get
        {
            using Lock.Scope _ = _sync.EnterScope();
            return _entries.Count;
        }
    }

    internal long Bytes
    {
        get
        {
            using Lock.Scope _ = _sync.EnterScope();
            return _bytes;
        }
    }

    internal long CapTrims
    {
        get
        {
            using Lock.Scope _ = _sync.EnterScope();
            return _capTrims;
        }
    }

    internal int OpenTaps
    {
        get
        {
            using Lock.Scope _ = _sync.EnterScope();
            return _taps.Count;
        }
    }

    /// <summary>
    ///     A snapshot of the buffered chunks in stream order, for tests.
    /// </summary>
    internal byte[][] Chunks()
    {
        using Lock.Scope _ = _sync.EnterScope();
        byte[][] chunks = new byte[_entries.Count][];
        for (int i = 0; i < chunks.Length; i++)
            chunks[i] = _entries[i].Data;
        return chunks;
    }

    /// <summary>
    ///     Records a chunk and fans it out to open taps. Called once per device chunk,
    ///     in device order.
    /// </summary>
    public void Add(byte[] chunk, bool keyframe)
    {
        using Lock.Scope _ = _sync.EnterScope();
        if (_disposed)
            return;

        long now = _clock();
        if (keyframe)
            _keyframes.PushBack(_firstSeq + _entries.Count);
        _entries.PushBack(new Entry(chunk, now));
        _bytes += chunk.Length;
        Trim(now);

        // Walks backward so RemoveAt does not skip the next tap; a tap that refuses the chunk is
        // finished and leaves the ring.
        for (int i = _taps.Count - 1; i >= 0; i--)
            if (!_taps[i].Offer(chunk, now))
                _taps.RemoveAt(i);
    }

    /// <summary>
    ///     Opens a tap that seeds from up to <paramref name="lead" /> of the ring, starting
    ///     at a keyframe boundary where one is buffered, then follows the stream, bounded
    ///     by <paramref name="until" />.
    /// </summary>
    public ClipTap Open(TimeSpan lead, TimeSpan until)
    {
        using Lock.Scope _ = _sync.EnterScope();
        long now = _clock();
        // A negative lead counts as zero; lead is converted to milliseconds to match the clock.
        int start = _disposed ? -1 : StartIndex(now - Math.Max(0, lead.Ticks / TimeSpan.TicksPerMillisecond));
        ClipTap tap = new(
            _clock,
            now,
            start < 0 ? null : _entries[start].Tick,
            until,
            _options.MaxClip,
            _options.MaxTapBytes);

        // A tap opened after disposal is handed back already truncated, so callers always get a
        // tap rather than an exception.
        if (_disposed)
        {
            tap.Truncate(StoppedReason);
            return tap;
        }

        // Seeding stops at the first chunk the tap refuses, since later chunks would be refused
        // too.
        if (start >= 0)
            for (int i = start; i < _entries.Count; i++)
                if (!tap.Offer(_entries[i].Data, _entries[i].Tick))
                    break;

        // A tap already ended by seeding is never added, so Add never offers it chunks.
        if (tap.IsRunning)
            _taps.Add(tap);
        return tap;
    }

    public void Configure(ClipRingOptions options)
    {
        // Validated outside the lock; an invalid options object throws and leaves the current
        // options in place.
        Validate(options);
        using Lock.Scope _ = _sync.EnterScope();
        _options = options;
        if (!_disposed)
            Trim(_clock());
    }

    /// <summary>
    ///     Called when the camera stream restarts: every tap that already holds data is
    ///     truncated with <see cref="RestartedReason" /> and dropped, taps that hold none
    ///     stay open, and the buffered chunks are discarded.
    /// </summary>
    public void BeginRun()
    {
        using Lock.Scope _ = _sync.EnterScope();
        EndRunCore(RestartedReason, keepEmptyTaps: true);
    }

    public void EndRun(string reason)
    {
        using Lock.Scope _ = _sync.EnterScope();
        EndRunCore(reason, keepEmptyTaps: false);
    }

    public void Dispose()
    {
        using Lock.Scope _ = _sync.EnterScope();
        EndRunCore(StoppedReason, keepEmptyTaps: false);
        // Set after EndRunCore so later Add and Configure calls do nothing and Open returns a
        // truncated tap.
        _disposed = true;
    }

    void EndRunCore(string reason, bool keepEmptyTaps)
    {
        for (int i = _taps.Count - 1; i >= 0; i--)
        {
            // On restart, taps still waiting for their first chunk stay open and pick up the new
            // stream from its start.
            if (keepEmptyTaps && !_taps[i].HasData)
                continue;
            _taps[i].Truncate(reason);
            _taps.RemoveAt(i);
        }
        // _firstSeq is not reset, so sequence numbers keep rising across runs and keyframe seqs
        // stay comparable.
        _entries.Clear();
        _keyframes.Clear();
        _bytes = 0;
    }

    [return: NotNull]
    static ClipRingOptions Validate(ClipRingOptions? options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.Window, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaxBytes);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(options.MaxClip, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaxTapBytes);
        return options;
    }

    /// <summary>
    ///     The index a new tap seeds from: the chunk just before the newest keyframe at or
    ///     before <paramref name="target" />, else the one before the oldest buffered
    ///     keyframe, else the oldest chunk; -1 when nothing is buffered.
    /// </summary>
    int StartIndex(long target)
    {
        if (_entries.Count == 0)
            return -1;

        long anchor = -1;
        for (int i = 0; i < _keyframes.Count && TickOf(_keyframes[i]) <= target; i++)
            anchor = _keyframes[i];
        if (anchor < 0 && _keyframes.Count > 0)
            anchor = _keyframes[0];

        // The seed starts one chunk before the keyframe, so a keyframe at seq 10 with _firstSeq 4
        // seeds from index 5; Trim keeps that same preceding chunk, so the index stays in range.
        return anchor < 0 ? 0 : Math.Max(0, (int)(anchor - _firstSeq) - 1);
    }

    long TickOf(long seq) => _entries[(int)(seq - _firstSeq)].Tick;

    /// <summary>
    ///     Evicts what has aged past the window, cutting just before the newest keyframe
    ///     at or before the window edge; with no such keyframe, only aged chunks ahead of
    ///     the first buffered keyframe go. Then enforces the byte cap, cutting before the
    ///     next keyframe or, failing that, dropping the oldest chunk.
    /// </summary>
    void Trim(long now)
    {
        long edge = now - _options.Window.Ticks / TimeSpan.TicksPerMillisecond;
        long anchor = -1;
        int i;
        for (i = 0; i < _keyframes.Count && TickOf(_keyframes[i]) <= edge; i++)
            anchor = _keyframes[i];
        if (anchor >= 0)
        {
            // Keeps the chunk just before the anchor keyframe, matching the seed point StartIndex
            // hands to new taps; with window edge at tick 900 and keyframes at 500 and 800,
            // everything before the chunk preceding the 800 keyframe goes.
            DropBefore(anchor - 1);
        }
        else
        {
            // Aged chunks only go up to the chunk before the first keyframe, so an old keyframe
            // and everything after it survive the window until a newer keyframe ages past the
            // edge.
            long stop = _keyframes.Count > 0 ? _keyframes[0] - 1 : long.MaxValue;
            while (_entries.Count > 0 && _firstSeq < stop && _entries[0].Tick < edge)
                DropFront();
        }

        while (_bytes > _options.MaxBytes && _entries.Count > 0)
        {
            long cut = -1;
            for (i = 0; i < _keyframes.Count; i++)
                if (_keyframes[i] - 1 > _firstSeq)
                {
                    cut = _keyframes[i];
                    break;
                }

            // No usable keyframe: the cap wins over keyframe alignment, so chunks go one at a time
            // even if the ring then starts mid-group.
            if (cut < 0)
                DropFront();
            else
                DropBefore(cut - 1);
            // Counts each cap-driven cut, not each dropped chunk.
            _capTrims++;
        }
    }

    void DropBefore(long seq)
    {
        while (_firstSeq < seq && _entries.Count > 0)
            DropFront();
    }

    void DropFront()
    {
        Entry removed = _entries.PopFront();
        _bytes -= removed.Data.Length;
        // Sequence numbers are absolute and never reset, so the front keyframe is the one whose
        // seq equals the front entry's.
        if (_keyframes.Count > 0 && _keyframes[0] == _firstSeq)
            _keyframes.PopFront();
        _firstSeq++;
    }

    readonly record struct Entry(byte[] Data, long Tick);

    /// <summary>
    ///     A growable circular buffer with O(1) push at the back, pop at the front and
    ///     indexed reads.
    /// </summary>
    sealed class Deque<T>(int capacity)
    {
        T[] _items = new T[capacity];
        int _head;

        public int Count { get; private set; }

        /// <summary>
        /// Logical index 0 is the front; indexes are not range-checked against Count.
        /// </summary>
        public T this[int index] => _items[(_head + index) % _items.Length];

        public void PushBack(T item)
        {
            if (Count == _items.Length)
                Grow();
            _items[(_head + Count) % _items.Length] = item;
            Count++;
        }

        public T PopFront()
        {
            T front = _items[_head];
            // Clears the slot so a popped chunk's array is not kept alive by the buffer.
            _items[_head] = default!;
            _head = (_head + 1) % _items.Length;
            Count--;
            return front;
        }

        public void Clear()
        {
            Array.Clear(_items);
            _head = 0;
            Count = 0;
        }

        void Grow()
        {
            // Grow copies in logical order so the head can reset to zero.
            T[] grown = new T[_items.Length * 2];
            for (int i = 0; i < Count; i++)
                grown[i] = this[i];
            _items = grown;
            _head = 0;
        }
    }
}
