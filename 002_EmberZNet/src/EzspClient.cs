using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace EmberZNet;

/// <summary>
/// High-level EZSP client.
///
/// Implements:
///   • EZSP version negotiation (legacy 3-byte and extended 5-byte headers)
///   • Request/response matching by EZSP sequence number
///   • Dispatch of async callback frames:
///       0x0019  stackStatusHandler      → StackStatusChanged event
///       0x0024  trustCenterJoinHandler  → DeviceJoined event
///       0x0023  childJoinHandler        → DeviceJoined event
///       0x0045  incomingMessageHandler  → MessageReceived event
///       0x0048  energyScanResultHandler → EnergyScanResult event
///       0x001C  scanCompleteHandler     → ScanComplete event
/// </summary>
public class EzspClient : IDisposable
{
    private readonly AshLayer _ash;
    private readonly ILogger? _log;

    // Negotiated version; public so callers can gate version-specific commands.
    public byte EzspVersion { get; private set; } = 8;

    // True when we negotiated to v8+, meaning all frames use the extended header.
    private bool _useExtendedHeader;

    // ezspVersion response extra fields (populated during NegotiateVersionAsync).
    public byte   StackType    { get; private set; }
    public ushort StackVersion { get; private set; }  // little-endian from the version response

    // ---- Sequence counter ----

    private int _seq;
    /// <summary>
    /// Interlocked.Increment returns the new value, so subtracting one makes the first sequence 0;
    /// the byte cast wraps 255 back to 0, and a reused number overwrites any entry still pending
    /// under it.
    /// </summary>
    private byte NextSeq() => (byte)(Interlocked.Increment(ref _seq) - 1);

    // ---- Pending command correlation ----

    private readonly ConcurrentDictionary<byte, TaskCompletionSource<EzspFrame>> _pending = new();

    /// <summary>
    /// Default wait for a matching response; on expiry the pending entry is removed and a
    /// TimeoutException is thrown.
    /// </summary>
    private const int DefaultTimeoutMs = 3000; // 3 s per EZSP command

    // ---- Async events (callbacks from NCP) ----

    /// <summary>Fired when the NCP posts a stackStatusHandler (0x0019) callback.</summary>
    public event EventHandler<StackStatusEventArgs>? StackStatusChanged;

    /// <summary>Fired when the NCP posts an incomingMessageHandler (0x0045) callback.</summary>
    public event EventHandler<IncomingMessageEventArgs>? MessageReceived;

    /// <summary>Fired when the NCP posts a trustCenterJoinHandler (0x0024) or childJoinHandler (0x0023) callback.</summary>
    public event EventHandler<DeviceJoinedEventArgs>? DeviceJoined;

    /// <summary>Fired for each channel reported during an energy scan (0x0048).</summary>
    public event EventHandler<EnergyScanResultEventArgs>? EnergyScanResult;

    /// <summary>Fired when a scan completes (NCP reports scanComplete, 0x001C).</summary>
    public event EventHandler<EventArgs>? ScanComplete;

    // ---- Constructor ----

    public EzspClient(AshLayer ash, ILogger? logger = null)
    {
        _ash = ash;
        _log = logger;
        // Subscribed for the client's lifetime; Dispose removes this handler.
        _ash.FrameReceived += OnAshFrameReceived;
    }

    // ---- Version negotiation ----

    /// <summary>
    /// Send EZSP <c>version</c> (0x00) in the legacy 3-byte header format and
    /// negotiate the protocol version with the NCP.
    ///
    /// If the NCP answers with a version different from the requested one, the
    /// host re-issues <c>version</c> with the agreed version, using the header
    /// format that version requires.
    /// </summary>
    public async Task NegotiateVersionAsync(byte desiredVersion = 4, CancellationToken ct = default)
    {
        // The version command is sent with the legacy 3-byte header so the host
        // can discover which protocol version it should use for all subsequent frames.
        var response = await SendVersionLegacyAsync(desiredVersion, ct);
        // Response layout: [agreedVersion(1)] [stackType(1)] [stackVersion(2 LE)]
        // Minimum is 1 byte; stackType and stackVersion may be absent.
        if (response.Parameters.Length < 1)
            throw new InvalidOperationException("Malformed EZSP version response.");

        // Fewer than 4 bytes is accepted: stackType and stackVersion then fall back to 0 below.
        if (response.Parameters.Length < 4)
            _log?.LogWarning(
                "EZSP version response has {N} byte(s) instead of 4 — stackType/stackVersion will be 0. Raw params: {H}",
                response.Parameters.Length, Convert.ToHexString(response.Parameters));

        byte agreed = response.Parameters[0];
        _log?.LogInformation(
                "EZSP VERSION probe: NCP returned v{A} (host requested v{D})  raw={H}",
                agreed, desiredVersion, Convert.ToHexString(response.Parameters));

        // If the NCP's proposed version differs from what we asked for, send a
        // confirmation with the agreed version and encode subsequent frames
        // using the header format of that version.
        if (agreed != desiredVersion)
        {
            _log?.LogDebug(
                "NCP v{A} != desired v{D} — sending extended confirmation", agreed, desiredVersion);
            // EZSP v8+ uses the extended 5-byte header; earlier versions use the 3-byte legacy header.
            _useExtendedHeader = agreed >= 8;

            // The confirmation takes a fresh sequence number so a late reply to the probe cannot
            // complete it.
            var confSeq = NextSeq();
            byte[] confData;
            if (_useExtendedHeader)
            {
                // Send version(agreed) using the EXTENDED header.
                confData = EzspEncoding.Encode(confSeq, 0x0000, new byte[] { agreed });
            }
            else
            {
                // Send version(agreed) using the LEGACY 3-byte header.
                confData = EzspEncoding.EncodeLegacy(confSeq, 0x00, new byte[] { agreed });
            }

            // RunContinuationsAsynchronously keeps the awaiting code off the ASH receive thread
            // that calls TrySetResult.
            var confTcs = new TaskCompletionSource<EzspFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before sending so a fast reply always finds its waiter.
            _pending[confSeq] = confTcs;
            await _ash.SendDataAsync(confData, ct);

            using var confCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            confCts.CancelAfter(DefaultTimeoutMs);
            try
            {
                response = await confTcs.Task.WaitAsync(confCts.Token);
                _log?.LogDebug("VERSION confirmation response: raw={H}",
                    Convert.ToHexString(response.Parameters));

                // A different version in the confirmation is only logged; the first agreed value
                // is kept.
                if (response.Parameters.Length >= 1 && response.Parameters[0] != agreed)
                    _log?.LogWarning(
                        "VERSION confirmation mismatch: expected v{A}, got v{G} — continuing",
                        agreed, response.Parameters[0]);
            }
            catch (OperationCanceledException)
            {
                // Drop the entry so a reply that arrives after the timeout is dispatched instead
                // of completing a dead waiter.
                _pending.TryRemove(confSeq, out _);
                throw new TimeoutException("EZSP version confirmation timed out.");
            }
        }
        else
        {
            _log?.LogDebug(
                "NCP v{A} == desired v{D} — no confirmation needed", agreed, desiredVersion);
            _useExtendedHeader = agreed >= 8;
        }

        // When a confirmation was sent, stackType and stackVersion come from its reply, not from
        // the probe.
        EzspVersion  = agreed;
        StackType    = response.Parameters.Length > 1 ? response.Parameters[1] : (byte)0;
        // Little-endian: bytes 0x34 0x12 give 0x1234.
        StackVersion = response.Parameters.Length > 3
            ? (ushort)(response.Parameters[2] | (response.Parameters[3] << 8))
            : (ushort)0;

        _log?.LogInformation(
            "EZSP version agreed: v{P}  stackType=0x{T:X2}  stackVersion=0x{V:X4}  extendedHeader={E}",
            EzspVersion, StackType, StackVersion, _useExtendedHeader);
    }

    // Sends version (0x00) with the legacy 3-byte header and waits for the response.
    private async Task<EzspFrame> SendVersionLegacyAsync(byte version, CancellationToken ct)
    {
        // Always legacy format, whatever _useExtendedHeader says, because the version is not yet
        // known.
        var seq  = NextSeq();
        var data = EzspEncoding.EncodeLegacy(seq, 0x00, new byte[] { version });

        var tcs = new TaskCompletionSource<EzspFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[seq] = tcs;
        await _ash.SendDataAsync(data, ct);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(DefaultTimeoutMs);
        try
        {
            return await tcs.Task.WaitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            _pending.TryRemove(seq, out _);
            throw new TimeoutException($"EZSP version({version}) command timed out.");
        }
    }

    // ---- Generic command sender ----

    // Sends with the extended or legacy header, depending on the negotiated version
    public async Task<EzspFrame> SendAsync(ushort frameId, byte[] parameters,
                                           int timeoutMs = DefaultTimeoutMs,
                                           CancellationToken ct = default)
    {
        var seq  = NextSeq();
        byte[] data;
        if (_useExtendedHeader)
            data = EzspEncoding.Encode(seq, frameId, parameters);
        else
            // legacy header — only the low byte of the frame ID is sent
            data = EzspEncoding.EncodeLegacy(seq, (byte)frameId, parameters);

        var tcs = new TaskCompletionSource<EzspFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[seq] = tcs;

        _log?.LogDebug("EZSP → cmd=0x{Id:X4} seq={S} params={N}b", frameId, seq, parameters.Length);
        await _ash.SendDataAsync(data, ct);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        try
        {
            var rsp = await tcs.Task.WaitAsync(cts.Token);
            _log?.LogTrace("EZSP ← rsp=0x{Id:X4} seq={S} status={St}",
                            rsp.FrameId, rsp.Sequence, (EmberStatus)(byte)(rsp.Parameters.Length == 0 ? 0 : rsp.Parameters[0]));
            return rsp;
        }
        catch (OperationCanceledException)
        {
            _pending.TryRemove(seq, out _);
            throw new TimeoutException($"EZSP command 0x{frameId:X4} timed out after {timeoutMs}ms");
        }
    }

    // No-parameter command convenience overload
    public Task<EzspFrame> SendAsync(ushort frameId, int timeoutMs = DefaultTimeoutMs,
                                     CancellationToken ct = default)
        => SendAsync(frameId, [], timeoutMs, ct);

    // ---- Incoming ASH frame dispatch ----

    private void OnAshFrameReceived(byte[] rawEzsp)
    {
        _log?.LogDebug("EZSP ← raw ({N} bytes): {H}", rawEzsp.Length, Convert.ToHexString(rawEzsp));

        // Header size follows the negotiated state; before negotiation every frame is read as
        // legacy.
        var frame = EzspEncoding.Decode(rawEzsp, _useExtendedHeader);
        if (frame is null)
        {
            _log?.LogWarning("EZSP: failed to decode frame ({N} bytes)", rawEzsp.Length);
            return;
        }
        _log?.LogDebug("EZSP ← frame=0x{Id:X4} seq={S}", frame.FrameId, frame.Sequence);

        // Responses complete the waiting command; callback frame IDs always go to DispatchCallback.
        if (!CallbackFrameIds.Contains(frame.FrameId) && _pending.TryRemove(frame.Sequence, out var tcs))
        {
            tcs.TrySetResult(frame);
            return;
        }

        // Asynchronous callback frames
        DispatchCallback(frame);
    }

    private void DispatchCallback(EzspFrame frame)
    {
        // Any exception from parsing or a subscriber's handler is logged here so it never reaches
        // the ASH receive path.
        try
        {
            switch (frame.FrameId)
            {
                case EzspCmd.StackStatusHandler:
                    HandleStackStatus(frame.Parameters);
                    break;
                case EzspCmd.IncomingMessageHandler:
                    HandleIncomingMessage(frame.Parameters);
                    break;
                case EzspCmd.TrustCenterJoinHandler:
                    HandleTrustCenterJoin(frame.Parameters);
                    break;
                case EzspCmd.EnergyScanResultHandler:
                    HandleEnergyScanResult(frame.Parameters);
                    break;
                case EzspCmd.ScanCompleteHandler:
                    ScanComplete?.Invoke(this, EventArgs.Empty);
                    break;
                case EzspCmd.ChildJoinHandler:
                    HandleChildJoin(frame.Parameters);
                    break;
                case EzspCmd.ZigbeeKeyEstablishmentHandler:
                    // Key establishment.  Parameters: eui64 (8) + status (1).
                    if (frame.Parameters.Length >= 9)
                        _log?.LogDebug("Key established with 0x{E:X16} status=0x{S:X2}",
                            EzspEncoding.ReadU64(frame.Parameters, 0), frame.Parameters[8]);
                    break;
                case EzspCmd.MessageSentHandler: // ignored
                    break;
                default:
                    _log?.LogDebug("EZSP: unhandled callback 0x{Id:X4}", frame.FrameId);
                    break;
            }
        }
        catch (Exception ex)
        {
            _log?.LogError(ex, "EZSP callback dispatch error for 0x{Id:X4}", frame.FrameId);
        }
    }

    private void HandleStackStatus(byte[] p)
    {
        // Empty parameters raise no event.
        if (p.Length < 1) return;
        var status = (EmberStatus)p[0];
        _log?.LogInformation("EZSP stack status: {S}", status);
        StackStatusChanged?.Invoke(this, new StackStatusEventArgs { Status = status });
    }

    private void HandleIncomingMessage(byte[] p)
    {
        // Parameter layout as read below:
        //   [0]     type            1 byte   EmberIncomingMessageType enum
        //   [1-2]   profileId       2 bytes  LE
        //   [3-4]   clusterId       2 bytes  LE
        //   [5]     sourceEndpoint  1 byte
        //   [6]     destEndpoint    1 byte
        //   [7-8]   options         2 bytes  LE  (not used)
        //   [9-10]  groupId         2 bytes  LE  (not used)
        //   [11]    sequence        1 byte   (not used)
        //   [12]    lastHopLqi      1 byte
        //   [13]    lastHopRssi     1 byte
        //   [14-15] sender          2 bytes  LE
        //   [16]    bindingIndex    1 byte   (not used)
        //   [17]    addressIndex    1 byte   (not used)
        //   [18]    messageLength   1 byte
        //   [19+]   messageContents N bytes
        //
        // Minimum frame = 19 bytes (header up to and including the length field).
        if (p.Length < 19)
        {
            _log?.LogTrace(
                "EZSP incomingMessage dropped: {N} bytes < 19-byte header: {H}",
                p.Length, Convert.ToHexString(p));
            return;
        }

        // Walk fields with explicit offsets so the index numbering matches the layout above.
        var offset = 0;
        var type = (EmberIncomingMessageType)p[offset++];
        var profile = EzspEncoding.ReadU16(p, offset); offset += 2;
        var cluster = EzspEncoding.ReadU16(p, offset); offset += 2;
        var srcEp = p[offset++];
        var dstEp = p[offset++];
        offset += 2; // options  (not exposed to the application layer)
        offset += 2; // groupId  (not exposed to the application layer)
        offset++;    // sequence (not needed by the application layer)
        byte lqi = p[offset++];
        // RSSI is signed; 0xC4 reads as -60.
        var rssi = (sbyte)p[offset++];
        var sender = EzspEncoding.ReadU16(p, offset); offset += 2;
        offset++; // bindingIndex
        offset++; // addressIndex
        var msgLen = p[offset++];

        // Guard against a malformed frame where msgLen over-runs the actual payload bytes.
        if (offset + msgLen > p.Length)
        {
            _log?.LogTrace("EZSP incomingMessage dropped: msgLen={L} exceeds payload ({N} bytes left)",
                            msgLen, p.Length - offset);
            return;
        }
        var payload = p[offset..(offset + msgLen)];

        MessageReceived?.Invoke(this, new IncomingMessageEventArgs
        {
            Type = type,
            ProfileId = profile,
            ClusterId = cluster,
            SourceEndpoint = srcEp,
            DestEndpoint = dstEp,
            Sender = sender,
            Payload = payload,
            Rssi = rssi,
            Lqi = lqi
        });
    }

    /// <summary>
    /// Parse an EZSP trustCenterJoinHandler (0x0024) callback.
    ///
    /// Parameter layout:
    ///   [0-1]  newNodeId    2 bytes  LE
    ///   [2-9]  newNodeEui64 8 bytes  LE
    ///   [10]   status       1 byte
    ///   [11]   decision     1 byte
    /// Minimum valid frame = 12 bytes.
    /// </summary>
    private void HandleTrustCenterJoin(byte[] p)
    {
        // Short frames are dropped with no event.
        if (p.Length < 12)
        {
            _log?.LogTrace("EZSP trustCenterJoin dropped: {N} bytes < 12: {H}",
                            p.Length, Convert.ToHexString(p));
            return;
        }

        var newNodeId = EzspEncoding.ReadU16(p, 0);
        var newEui64  = EzspEncoding.ReadU64(p, 2);
        var status    = p[10];
        var decision  = p[11];

        _log?.LogInformation("EZSP device joined: nodeId=0x{N:X4} eui64=0x{E:X16} status={S}",
                             newNodeId, newEui64, status);

        DeviceJoined?.Invoke(this, new DeviceJoinedEventArgs
        {
            IsJoining         = status != 0x02, // EMBER_DEVICE_LEFT
            NodeId            = newNodeId,
            Eui64             = newEui64,
            DecisionOrStatus  = decision
        });
    }

    /// <summary>
    /// Parse an EZSP childJoinHandler (0x0023) callback.
    ///
    /// Parameter layout:
    ///   [0]     index        1 byte
    ///   [1]     joining      1 byte   0 = child left, non-zero = child joined
    ///   [2-3]   childId      2 bytes  LE
    ///   [4-11]  childEui64   8 bytes  LE
    /// </summary>
    private void HandleChildJoin(byte[] p)
    {
        // Requires 13 bytes although the layout reads only up to offset 11.
        if (p.Length < 13)
        {
            _log?.LogTrace("EZSP childJoin dropped: {N} bytes < 13: {H}",
                            p.Length, Convert.ToHexString(p));
            return;
        }

        var joining = p[1] != 0;
        var nodeId  = EzspEncoding.ReadU16(p, 2);
        var eui64   = EzspEncoding.ReadU64(p, 4);

        DeviceJoined?.Invoke(this, new DeviceJoinedEventArgs
        {
            IsJoining        = joining,
            NodeId           = nodeId,
            Eui64            = eui64,
            DecisionOrStatus = 0  // childJoinHandler does not include status or decision fields
        });
    }

    private void HandleEnergyScanResult(byte[] p)
    {
        // Channel and a signed maximum RSSI; shorter frames are ignored.
        if (p.Length < 2) return;
        EnergyScanResult?.Invoke(this, new EnergyScanResultEventArgs
        {
            Channel       = p[0],
            MaxRssiValue  = (sbyte)p[1],
        });
    }

    // ---- Reset (for reconnection) ----

    public void ResetState()
    {
        // Reset sequence counter
        Interlocked.Exchange(ref _seq, 0);
        // Reset extended header state
        _useExtendedHeader = false;
        // Reset negotiated version
        EzspVersion = 8;
        // Reset stack info
        StackType = 0;
        StackVersion = 0;
        // Fail all pending requests
        foreach (var tcs in _pending.Values)
            tcs.TrySetCanceled();
        _pending.Clear();
    }

    // ---- Dispose ----

    public void Dispose() => _ash.FrameReceived -= OnAshFrameReceived;

    // ---- Frame IDs that are always treated as callbacks, never as command responses ----
    private static readonly HashSet<ushort> CallbackFrameIds =
    [
        EzspCmd.StackStatusHandler,
        EzspCmd.IncomingMessageHandler,
        EzspCmd.MessageSentHandler,
        EzspCmd.TrustCenterJoinHandler,
        EzspCmd.ChildJoinHandler,
        EzspCmd.EnergyScanResultHandler,
        EzspCmd.ScanCompleteHandler,
        EzspCmd.NetworkFoundHandler,
        EzspCmd.IncomingRouteRecordHandler,
        EzspCmd.ZigbeeKeyEstablishmentHandler,
    ];
}
