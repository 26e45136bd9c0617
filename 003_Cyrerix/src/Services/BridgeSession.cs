using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Cyrerix.Edge;

namespace Cyrerix.Services;

/// <summary>
/// One device's live video session: the WebSocket of the Edge that holds the camera connection, plus the
/// WebSocket of every phone watching — coupled at the byte level. No public URL, no webRTC, no proxy:
/// the phone plays annex-B frames into a WebCodecs decoder, tunnelled over two sockets we already own.
///
/// <para>
/// Live means live. The last keyframe and the frames after it are kept (a new watcher latches on without
/// waiting a couple of seconds); nothing older is. Each viewer gets a bounded queue and its own sender — one
/// phone on a slow 4G link must never stall another, must never fall minutes behind, and must never
/// backpressure the camera.
/// </para>
/// </summary>
public sealed class BridgeSession
{
    private const int RingCapacity = 200; // ~8 s at 25 fps — enough for one keyframe plus the frames after it.
    private const int MaxChunkBytes = 64 * 1024;

    private readonly byte[][] _ring = new byte[RingCapacity][];
    private readonly bool[] _keyframes = new bool[RingCapacity];
    private int _ringHead;
    private int _ringCount;
    private readonly ConcurrentDictionary<string, Viewer> _viewers = new();
    private readonly object _ringSync = new();

    /// <summary>
    /// Monotonic milliseconds at which the last chunk arrived. When nothing has arrived for longer than
    /// the stale bound, the ring is discarded: a new watcher must never be served an old keyframe.
    /// </summary>
    private long _lastChunkAt;

    /// <summary>Injectable clock so the staleness bound can be tested without sleeping.</summary>
    internal Func<long> Clock { get; set; } = () => Environment.TickCount64;

    /// <summary>
    /// Per-viewer backpressure bound. The camera emits ~25 chunks per second while a phone on a slow link
    /// drains a few per second: without this bound a stalled viewer grows its queue without limit and
    /// serves pictures from minutes ago. Past the bound the viewer is dropped, never made to wait — one
    /// slow phone must not stall another, and must never backpressure the camera.
    /// </summary>
    internal const int MaxQueuedChunks = 400; // ~16 s of video at 25 fps — generous for a momentary stall.

    /// <summary>
    /// How long a silent camera keeps its keyframe. The Edge resends an SPS/PPS/keyframe prologue on every
    /// (re)connect, so after a gap longer than the stall timeout the next one is guaranteed to be fresh.
    /// </summary>
    internal const int StaleAfterMs = 5000;

    private void DiscardStaleRing()
    {
        // An empty ring has nothing to discard. Staleness is measured from the last chunk, so a
        // camera that is still sending never loses its keyframe.
        if (_ringCount == 0 || Clock() - _lastChunkAt <= StaleAfterMs)
            return;

        // Clears the references so the old frames can be collected; _keyframes is left as is
        // because only entries inside _ringCount are ever read.
        Array.Clear(_ring);
        _ringHead = 0;
        _ringCount = 0;
    }

    // The bridge is the camera's outbound socket. There is at most one per device; a second handshake for the
    // same device must not steal a live session.
    private readonly object _bridgeLock = new();
    private readonly SemaphoreSlim _bridgeSendLock = new(1, 1);
    private WebSocket? _bridge;
    private bool _localActive;

    public bool IsConnected
        => (_bridge is { State: WebSocketState.Open }) || _localActive;
    public int ViewerCount => _viewers.Count;

    /// <summary>True while an Edge bridge socket is open; local capture does not count.</summary>
    public bool IsEdgeConnected => _bridge is { State: WebSocketState.Open };

    /// <summary>Whether the connected Edge can do something (clip, ...). False when none is connected or the
    /// Edge predates the capability report.</summary>
    public bool EdgeHas(string capability) => Edge?.Has(capability) == true;

    /// <summary>What the connected Edge said about itself; null when none is connected (or the camera is
    /// captured locally, which is no Edge at all).</summary>
    public EdgeInfo? Edge { get; private set; }

    internal void SetEdgeInfo(EdgeInfo info) => Edge = info;

    /// <summary>Replaces what the connected Edge said it can do — a capabilities message arrived on its
    /// socket. No-ops without a connected Edge: a report racing a disconnect must not resurrect its info.</summary>
    internal void UpdateEdgeCapabilities(IReadOnlyList<string> capabilities, EdgeDetectorInfo? detector)
    {
        // Reads Edge once into info, so the update is built from one consistent snapshot.
        if (Edge is { } info)
            SetEdgeInfo(info with { Capabilities = capabilities, Detector = detector });
    }

    /// <summary>
    /// Tells the connected Edge a newer one is waiting on the server's version. Best-effort: an Edge
    /// that is already gone updates when it next reconnects.
    /// </summary>
    internal Task SendUpdateHintAsync(string serverVersion)
        => SendToBridgeAsync(EdgeJson.Serialize(new EdgeUpdateHint(serverVersion, "update")));

    /// <summary>
    /// Serialised send on the bridge. Browser commands (phones/webcams) and the EdgeHub's own keepalive
    /// pings both write here; WebSocket forbids interleaved sends, so they must share one lock.
    /// Returns false when the bridge is gone — the caller treats that as "Edge unreachable".
    /// </summary>
    private async Task<bool> SendToBridgeAsync(string json, CancellationToken ct = default)
    {
        // Takes one local copy so that a concurrent ClearBridge cannot null the field between the
        // state check and the send.
        var bridge = _bridge;
        if (bridge is not { State: WebSocketState.Open })
            return false;

        var bytes = Encoding.UTF8.GetBytes(json);
        try
        {
            // Only the wait for the lock can be cancelled. The send itself uses None, because a
            // send cut off halfway would leave a partial message on the bridge.
            await _bridgeSendLock.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return false;
        }

        try
        {
            await bridge.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
            return true;
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
        {
            return false;
        }
        finally
        {
            _bridgeSendLock.Release();
        }
    }

    /// <summary>Installs a freshly handshaken bridge. False when a live bridge already holds the session.</summary>
    internal bool TrySetBridge(WebSocket ws)
    {
        lock (_bridgeLock)
        {
            // Reclaimable only once the old socket is no longer Open, so a stale or closing socket
            // never blocks a reconnect.
            if (_bridge is { State: WebSocketState.Open })
                return false;

            _bridge = ws;
            return true;
        }
    }

    /// <summary>Forgets the bridge — but only if it is still this one (a superseded socket must not evict its successor).</summary>
    internal void ClearBridge(WebSocket ws)
    {
        lock (_bridgeLock)
        {
            // A superseded socket closing late finds a different reference here and leaves its
            // successor alone.
            if (ReferenceEquals(_bridge, ws))
            {
                _bridge = null;
                Edge = null; // the device is disconnected; what it said about itself is over too.
            }
        }
    }

    /// <summary>External-camera mode (RTSP captured by this server) — there is no Edge socket then.</summary>
    internal void SetLocalActive(bool v) => _localActive = v;

    /// <summary>Sends a start/stop command to the Edge over the existing device bridge. Does nothing if it is not connected.</summary>
    internal Task SendCommandAsync(string deviceToken, string action)
        => SendToBridgeAsync(EdgeJson.Serialize(new EdgeCommand("command", deviceToken, action)));

    internal Task SendConfigAsync(EdgeConfig config)
        => SendToBridgeAsync(EdgeJson.Serialize(config));

    /// <summary>Sends a clip command. Reports whether it was put on the bridge.</summary>
    internal Task<bool> SendClipAsync(EdgeClipCommand command, CancellationToken ct = default)
        => SendToBridgeAsync(EdgeJson.Serialize(command), ct);

    /// <summary>Called from the bridge endpoint for every chunk the Edge pushes.</summary>
    public void FeedChunk(byte[] data, bool isKeyframe, bool local = false)
    {
        // Local mode turns on with the first local chunk; nothing in this method ever turns it
        // off.
        if (local)
            _localActive = true;

        // The wire caller bounds this at the socket; the local camera hub takes arbitrary NAL sizes.
        if (data.Length > MaxChunkBytes)
            return;

        lock (_ringSync)
        {
            // Discards before the timestamp is refreshed, so a chunk arriving after a long silence
            // starts a fresh ring instead of sitting behind an old keyframe.
            DiscardStaleRing();
            _lastChunkAt = Clock();
            _ring[_ringHead] = data;
            _keyframes[_ringHead] = isKeyframe;
            // Once the ring is full the head wraps and overwrites the oldest chunk; the count
            // stays at RingCapacity.
            _ringHead = (_ringHead + 1) % RingCapacity;
            if (_ringCount < RingCapacity) _ringCount++;

            // Runs under the ring lock, so every viewer sees chunks in the same order as the ring.
            // TryWrite fails only when the queue is full or completed, and either way the viewer
            // is dropped rather than waited on.
            foreach (var (id, viewer) in _viewers)
                if (viewer.Socket.State != WebSocketState.Open || !viewer.Queue.Writer.TryWrite(data))
                    Drop(id, viewer);
        }
    }

    public void AddViewer(string id, WebSocket ws)
    {
        // Bounded: a full queue makes TryWrite fail, so the ring holder drops the viewer instead of waiting on it.
        var viewer = new Viewer(ws, Channel.CreateBounded<byte[]>(new BoundedChannelOptions(MaxQueuedChunks)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait
        }));

        // Snapshot the decoder prologue under the same lock FeedChunk writes under, so the watcher starts from a
        // coherent (SPS, PPS, IDR, ...) sequence and no live chunk is duplicated or skipped.
        lock (_ringSync)
        {
            DiscardStaleRing(); // a silent camera must not serve its last keyframe as state
            // The queue is fresh and MaxQueuedChunks (400) exceeds RingCapacity (200), so this
            // catch-up can never fill it.
            foreach (var chunk in GetCatchupChunks())
                viewer.Queue.Writer.TryWrite(chunk);
            // Registered only after the catch-up is queued and while the lock is still held, so
            // the next live chunk lands directly after the replay.
            _viewers[id] = viewer;
        }

        // Fire-and-forget: the pump ends when the queue is completed by RemoveViewer or Drop, or
        // when the socket fails.
        _ = PumpAsync(viewer);
    }

    public void RemoveViewer(string id)
    {
        if (_viewers.TryRemove(id, out var v))
            v.Queue.Writer.TryComplete();
    }

    /// <summary>
    /// Removes the viewer and aborts its socket. The endpoint disposes the socket once the pump returns; a viewer
    /// that exhausted its backpressure bound must be closed here, or its peer stays open without receiving anything.
    /// </summary>
    private void Drop(string id, Viewer viewer)
    {
        // TryRemove decides which caller owns the teardown, so the writer is completed and the
        // socket aborted only once.
        if (!_viewers.TryRemove(id, out _))
            return; // already removed — another FeedChunk beat us to it.

        viewer.Queue.Writer.TryComplete();
        if (viewer.Socket.State == WebSocketState.Open)
            viewer.Socket.Abort();
    }

    /// <summary>
    /// The newest keyframe still in the ring and everything after it, or nothing at all when no keyframe has been
    /// seen: replaying frames from the middle of a GOP into a fresh decoder cannot paint a single picture, so nothing
    /// is sent until the next one arrives.
    /// </summary>
    private byte[][] GetCatchupChunks()
    {
        if (_ringCount == 0) return Array.Empty<byte[]>();

        var start = -1;
        for (var i = 0; i < _ringCount; i++)
        {
            // Oldest-first index into the circular ring: with head 3 and count 5 the entries are
            // 198, 199, 0, 1, 2. Adding RingCapacity keeps the dividend non-negative before the
            // modulo.
            var idx = (_ringHead - _ringCount + i + RingCapacity) % RingCapacity;
            // No break here: the last match wins, so start ends at the newest keyframe still held.
            if (_keyframes[idx]) start = i;
        }

        if (start < 0)
            return Array.Empty<byte[]>();

        // Replay the previous frame before that keyframe too. A rolling snapshot can hand a decoder the
        // keyframe's headers yet omit the one or two slices before it, which stalls the picture for
        // seconds. The extra frame is whole (chunks are produced per complete frame) and relative to
        // the keyframe, so it decodes harmlessly; after a real keyframe we are correct and stable.
        var from = Math.Max(0, start - 1);
        // Example: with count 10 and the newest keyframe at position 6, from is 5 and the result
        // holds positions 5 through 9, which is 5 chunks.
        var result = new byte[_ringCount - from][];
        for (var i = from; i < _ringCount; i++)
        {
            var idx = (_ringHead - _ringCount + i + RingCapacity) % RingCapacity;
            result[i - from] = _ring[idx];
        }
        return result;
    }

    private static async Task PumpAsync(Viewer viewer)
    {
        try
        {
            await foreach (var chunk in viewer.Queue.Reader.ReadAllAsync())
            {
                // The queue can still hold chunks after the socket closes; they are skipped
                // instead of being sent into a dead socket.
                if (viewer.Socket.State != WebSocketState.Open) return;
                // Each chunk goes out as one complete binary message, so the phone receives frames
                // exactly as the Edge produced them.
                await viewer.Socket.SendAsync(chunk, WebSocketMessageType.Binary, true, CancellationToken.None);
            }
        }
        catch (ObjectDisposedException) { }
        catch (WebSocketException) { }
        catch (OperationCanceledException) { }
    }

    private sealed record Viewer(WebSocket Socket, Channel<byte[]> Queue);

    /// <summary>What a connected Edge said about itself on the upgrade — the server decides what that admits.</summary>
    public sealed record EdgeInfo(
        string Version,
        int Protocol,
        string Rid,
        DateTime ConnectedAtUtc,
        IReadOnlyList<string>? Capabilities = null,
        EdgeDetectorInfo? Detector = null)
    {
        /// <summary>
        /// Whether the Edge can do a capability. A capability only ever grows, so an Edge never has to announce
        /// what it lacks — and the whitelist stays in the server. An Edge that sent no list (predates the field)
        /// matches nothing, which is the point: the server must not assume a capability the Edge never claimed.
        /// </summary>
        public bool Has(string capability)
            => Capabilities?.Contains(capability, StringComparer.OrdinalIgnoreCase) == true;
    }
}
