using System.IO.Ports;
using Microsoft.Extensions.Logging;

namespace EmberZNet;

/// <summary>
/// ASH layer — manages a serial port with ASH framing, sequencing, and CRC.
/// Speaks only ASH; EZSP is layered on top.
/// </summary>
public partial class AshLayer : IDisposable
{
    private readonly ISerialPort _port;
    private readonly ILogger? _log;

    /// <summary>
    /// Construct over the production SerialPort implementation, or over a TCP stream when the
    /// name is <c>tcp:host:port</c>.
    /// </summary>
    public AshLayer(string portName, int baudRate = 115200, ILogger? logger = null)
        : this(portName.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)
            ? new TcpPortAdapter(portName) : new SerialPortAdapter(portName, baudRate), logger) { }

    private byte _frmNum;
    private volatile byte _ackNum;

    // Transmit lock: only one outbound frame at a time (ASH pipeline depth = 1)
    private readonly SemaphoreSlim _txLock = new(1, 1);

    // ACK waiter: set before sending a DATA frame, completed by ReadLoop when ACK arrives
    private readonly object _writeLock = new();
    private TaskCompletionSource<bool>? _ackWaiter;
    private byte _ackTarget;

    // Received byte accumulator for current frame
    private readonly List<byte> _rxBuf = new(256);

    // Cancellation for background read loop
    private readonly CancellationTokenSource _cts = new();

    // RSTACK signal: completed when NCP sends RSTACK in response to our outbound RST
    private TaskCompletionSource<bool>? _rstackTcs;

    /// <summary>
    /// Per-DATA-frame ACK timeout in milliseconds.
    /// </summary>
    internal int AckTimeoutMs = 1600;

    /// <summary>
    /// Maximum retransmit attempts per DATA frame before declaring link-lost.
    /// </summary>
    internal int MaxRetransmits = 3;

    /// <summary>
    /// Poll interval (ms) the read loop uses to detect a closed port while
    /// waiting for incoming bytes.
    /// </summary>
    internal int PortClosedPollMs = 250;

    /// <summary>
    /// Minimum delay (ms) before retrying after the read loop hits a non-fatal
    /// serial error.
    /// </summary>
    internal int ReadErrorMinDelayMs = 100;

    /// <summary>
    /// Maximum delay (ms) for the read-error backoff. Capped so a recurring
    /// fault doesn’t slow recovery.
    /// </summary>
    internal int ReadErrorMaxDelayMs = 1000;

    /// <summary>
    /// Number of consecutive read failures on a still-open port after which
    /// the link is treated as lost.
    /// </summary>
    internal int ReadFailuresBeforeLinkLost = 3;

    /// <summary>Current ASH connection state.</summary>
    public AshConnectionState State { get; private set; }

    /// <summary>Raised when a complete EZSP payload is received from the NCP.</summary>
    public event Action<byte[]>? FrameReceived;

    /// <summary>Raised when the ASH connection state changes.</summary>
    public event Action<AshConnectionState>? StateChanged;

    /// <summary>
    /// Construct over a supplied serial port, e.g. a fake one so transport
    /// behaviour can be exercised without real hardware.
    /// </summary>
    internal AshLayer(ISerialPort port, ILogger? logger = null)
    {
        _log = logger;
        _port = port;
    }

    /// <summary>
    /// Open the serial port and perform ASH initialisation (RST → RSTACK).
    /// </summary>
    public async Task ConnectAsync(int timeoutMs = 5000, CancellationToken ct = default)
    {
        SetState(AshConnectionState.Connecting);

        _port.Open();
        _port.SetControlLines();
        _port.DiscardBuffers();

        // Start background read loop
        _ = Task.Run(() => ReadLoopAsync(_cts.Token), _cts.Token);

        await HandshakeAsync(timeoutMs, ct, "ASH → RST sent");
        SetState(AshConnectionState.Connected);
        _log?.LogInformation("ASH connected");
    }

    /// <summary>
    /// Re-open the serial port and re-do the ASH RST/RSTACK handshake on a
    /// fresh connection, reusing the existing read loop and resetting the
    /// frame-sequence state.
    /// </summary>
    public async Task ReopenAsync(int timeoutMs = 5000, CancellationToken ct = default)
    {
        SetState(AshConnectionState.Connecting);

        try
        {
            if (_port.IsOpen)
                _port.Close();
        }
        catch (Exception ex)
        {
            _log?.LogDebug("Port close during reopen: {M}", ex.Message);
        }

        // The pause gives the device time to see the port close before it is reopened.
        await Task.Delay(250, ct).ConfigureAwait(false);

        _port.Open();
        _port.SetControlLines();
        _port.DiscardBuffers();

        // Reset ASH sequencing — the NCP also re-inits its side after RSTACK.
        _frmNum = 0;
        _ackNum = 0;
        _ackWaiter = null;

        await HandshakeAsync(timeoutMs, ct, "ASH → RST sent (reopen)");
        SetState(AshConnectionState.Connected);
        _log?.LogInformation("ASH reopened");
    }

    private async Task HandshakeAsync(int timeoutMs, CancellationToken ct, string label)
    {
        // The handshake task is stored in a field so the read loop can complete it when RSTACK
        // arrives; a new one per call means a stale RSTACK from an earlier attempt cannot satisfy
        // this handshake.
        _rstackTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var rstLinked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        rstLinked.CancelAfter(timeoutMs);

        // Runs detached so the retry loop keeps resending RST while this method waits; passing
        // CancellationToken.None lets the loop start even if the timeout has already fired, and
        // the loop then exits on its own.
        _ = Task.Run(() => SendRstUntilRstackAsync(_rstackTcs, rstLinked.Token, label), CancellationToken.None);

        try { await _rstackTcs.Task.WaitAsync(rstLinked.Token); }
        catch (OperationCanceledException) { throw new TimeoutException("No RSTACK received from NCP within timeout."); }
    }

    /// <summary>
    /// Send a fresh RST and block until the NCP responds with RSTACK, resetting ASH
    /// sequence state first.  Use this to recover from a link or NCP error without
    /// tearing down the whole connection.
    /// </summary>
    public async Task ResetAsync(int timeoutMs = 5000, CancellationToken ct = default)
    {
        _frmNum = 0;
        _ackNum = 0;

        _rstackTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(timeoutMs);

        _ = Task.Run(() => SendRstUntilRstackAsync(_rstackTcs, linked.Token, "ASH → RST sent (recovery)"), CancellationToken.None);

        try { await _rstackTcs.Task.WaitAsync(linked.Token); }
        catch (OperationCanceledException) { throw new TimeoutException("No RSTACK during recovery reset."); }

        SetState(AshConnectionState.Connected);
        _log?.LogDebug("ASH recovery reset complete");
    }

    private async Task SendRstUntilRstackAsync(TaskCompletionSource<bool> tcs, CancellationToken ct, string logLabel)
    {
        // Send CANCEL first — clears any partial frame the NCP may still be sending on a live link.
        WriteRaw([Ash.CANCEL], 0, 1);
        // 200 ms: gives the NCP time to process CANCEL before our RST arrives.
        await Task.Delay(200).ConfigureAwait(false);
        // Re-send RST every 2 s until NCP responds with RSTACK
        while (!tcs.Task.IsCompleted && !ct.IsCancellationRequested)
        {
            WriteRaw(Ash.RstFrame, 0, Ash.RstFrame.Length);
            _log?.LogDebug(logLabel);
            using var perAttempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            perAttempt.CancelAfter(2000);
            try { await tcs.Task.WaitAsync(perAttempt.Token).ConfigureAwait(false); break; }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { continue; }
            catch { break; }
        }
    }

    /// <summary>Gracefully close the ASH connection.</summary>
    public void Disconnect()
    {
        _cts.Cancel();
        if (_port.IsOpen)
            _port.Close();
        SetState(AshConnectionState.Disconnected);
    }

    /// <summary>
    /// Send a raw EZSP payload, wrapped in ASH DATA framing with retransmit logic.
    /// Serialised via semaphore so only one frame is in-flight at a time.
    /// Waits up to <see cref="AckTimeoutMs"/> for the NCP ACK.
    /// On timeout, retransmits up to <see cref="MaxRetransmits"/> times.
    /// After exhausting retransmits, marks the link as disconnected and throws.
    /// </summary>
    public async Task SendDataAsync(byte[] ezspPayload, CancellationToken ct = default)
    {
        await _txLock.WaitAsync(ct);
        try
        {
            // Allocate one stable session frmNum for this payload — do NOT increment on retransmit.
            byte frmNum = _frmNum;
            byte[] randPayload = Randomize(ezspPayload);
            // The NCP acknowledges frame n with ackNum n+1 modulo 8, so sending frame 7 waits for
            // ackNum 0.
            _ackTarget = (byte)((frmNum + 1) & 0x07);

            int attempt = 0;
            // The condition uses <=, so one initial send plus MaxRetransmits resends are made;
            // with the default of 3 that is four writes in total.
            while (attempt <= MaxRetransmits)
            {
                // Fresh TCS per attempt so a late ACK from the last attempt can't satisfy this one
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _ackWaiter = tcs;

                byte[] frame = BuildDataFrame(frmNum, randPayload, retransmit: attempt > 0);
                WriteRaw(frame, 0, frame.Length);
                _log?.LogTrace("ASH → DATA frmNum={F} ackNum={A} len={L} attempt={T}",
                    frmNum, _ackNum, ezspPayload.Length, attempt);

                // Per-attempt timeout; outer ct cancels the whole send
                using var perAttempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
                perAttempt.CancelAfter(AckTimeoutMs);

                bool acked;
                // A NAK completes the waiter with false, which falls through to the retransmit
                // path exactly like a timeout.
                try { acked = await tcs.Task.WaitAsync(perAttempt.Token); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (OperationCanceledException) { acked = false; }

                if (acked)
                {
                    // The frame counter only advances after a positive ACK, so a failed send
                    // leaves the next payload reusing the same frame number.
                    _frmNum = _ackTarget;
                    return;
                }

                _log?.LogWarning("ASH DATA frmNum={F} not acked (attempt {T}/{M}) — retransmitting",
                    frmNum, attempt, MaxRetransmits);
                attempt++;
            }

            _log?.LogError("ASH DATA frmNum={F} failed after {M} retransmits — link lost",
                frmNum, MaxRetransmits);
            SetState(AshConnectionState.Disconnected);
            throw new IOException($"ASH link failed: DATA frame {frmNum} unacknowledged after {MaxRetransmits} retransmits.");
        }
        finally
        {
            // Cleared before releasing the lock so a late ACK for this frame finds no waiter
            // rather than completing the next sender's attempt.
            _ackWaiter = null;
            _txLock.Release();
        }
    }

    // -------------------------------------------------------------------------
    // ASH Frame Construction
    // -------------------------------------------------------------------------

    /// <summary>
    /// Build a stuffed ASH DATA frame: CTRL + randomized payload + CRC + FLAG.
    /// Set retransmit=true when re-sending the same frmNum after a NAK/timeout.
    /// </summary>
    internal byte[] BuildDataFrame(byte frmNum, byte[] randPayload, bool retransmit)
    {
        // CTRL byte: frame type (1 bit) | frmNum (3 bits) | rFlag (1 bit) | ackNum (3 bits)
        byte ctrl = (byte)((frmNum << 4) | (retransmit ? 0x08 : 0x00) | (_ackNum & 0x07));

        // Unstuffed frame: CTRL + randomized payload + 2-byte CRC
        int frameLen = 1 + randPayload.Length + 2;
        var raw = new byte[frameLen];
        raw[0] = ctrl;
        Buffer.BlockCopy(randPayload, 0, raw, 1, randPayload.Length);

        // CRC over CTRL + randomized payload (not including CRC bytes)
        ushort crc = Crc16(raw.AsSpan(0, frameLen - 2));
        // The CRC is stored big-endian, high byte first, and is computed before stuffing so the
        // receiver checks it after unstuffing.
        raw[^2] = (byte)(crc >> 8);
        raw[^1] = (byte)(crc & 0xFF);

        // Byte-stuff the frame, then append the end-of-frame flag
        byte[] stuffed = Stuff(raw);
        var frame = new byte[stuffed.Length + 1];
        Buffer.BlockCopy(stuffed, 0, frame, 0, stuffed.Length);
        frame[^1] = Ash.FLAG;
        return frame;
    }

    // -------------------------------------------------------------------------
    // Response handling — called from ReadLoopAsync
    // -------------------------------------------------------------------------

    private void ProcessAck(byte ackNum, bool isNak)
    {
        // Read once into a local because the send path can replace or clear the field
        // concurrently.
        var waiter = _ackWaiter;
        if (waiter == null) return; // not waiting for an ACK right now

        if (isNak)
            waiter.TrySetResult(false); // Signal retransmit
        else if (ackNum == _ackTarget)
            waiter.TrySetResult(true); // Signal success
    }

    private void ProcessRxByte(byte b)
    {
        switch (b)
        {
            case Ash.FLAG:
                // Consecutive FLAG bytes produce an empty buffer and are skipped rather than
                // parsed as a frame.
                if (_rxBuf.Count > 0)
                {
                    ProcessRawFrame(_rxBuf.ToArray());
                    _rxBuf.Clear();
                }

                break;

            case Ash.CANCEL: // NCP sends CANCEL before RSTACK on restart — discard partial frame
                _log?.LogDebug("ASH ← CANCEL (0x1A) — discarding {N} buffered bytes", _rxBuf.Count);
                _rxBuf.Clear();
                break;

            case Ash.SUBSTITUTE: // 0x18 substitutes a corrupted RX byte — drop accumulated partial frame
                _log?.LogDebug("ASH ← SUBSTITUTE (0x18) — discarding {N} buffered bytes", _rxBuf.Count);
                _rxBuf.Clear();
                break;

            case Ash.XON: // Flow control bytes — ignored
            case Ash.XOFF:
                break;

            default:
                _rxBuf.Add(b);
                break;
        }
    }

    private void ProcessRawFrame(byte[] raw)
    {
        _log?.LogTrace("ASH ← raw frame ({N} stuffed bytes): {H}", raw.Length, Convert.ToHexString(raw));
        byte[] unstuffed = Unstuff(raw);
        // Three bytes is the minimum of CTRL plus the two CRC bytes.
        if (unstuffed.Length < 3) return; // too short to be valid

        var dataBody = unstuffed.AsSpan(0, unstuffed.Length - 2);
        var receivedCrc = (ushort)((unstuffed[^2] << 8) | unstuffed[^1]);
        ushort computedCrc = Crc16(dataBody);

        if (receivedCrc != computedCrc)
        {
            _log?.LogWarning("ASH ← CRC mismatch, frame discarded");
            // A corrupt frame is answered with a NAK carrying the current ackNum, asking the NCP
            // to resend from that sequence.
            SendNak();
            return;
        }

        byte ctrl = unstuffed[0];

        // bit7=0 is DATA; otherwise bits 7-5 select the frame type:
        //   100 (0x80..0x9F) = ACK, 101 (0xA0..0xBF) = NAK, 0xC0 = RST, 0xC1 = RSTACK, 0xC2 = ERROR.
        if ((ctrl & 0x80) == 0)
            HandleDataFrame(ctrl, unstuffed[1..^2]);
        else if ((ctrl & 0xE0) == 0x80)    // 0x80..0x9F — ACK
        {
            _log?.LogTrace("ASH ← ACK ackNum={A}", ctrl & 0x07);
            ProcessAck((byte)(ctrl & 0x07), isNak: false);
        }
        else if ((ctrl & 0xE0) == 0xA0)    // 0xA0..0xBF — NAK
        {
            _log?.LogWarning("ASH ← NAK ackNum={A}", ctrl & 0x07);
            ProcessAck((byte)(ctrl & 0x07), isNak: true);
        }
        else if (ctrl == 0xC0)             // RST from NCP
        {
            _log?.LogWarning("ASH ← RST from NCP");
        }
        else if (ctrl == 0xC1)             // RSTACK from NCP
        {
            // RSTACK payload: version, then reset cause
            byte version = unstuffed.Length > 1 ? unstuffed[1] : (byte)0;
            byte resetCause = unstuffed.Length > 2 ? unstuffed[2] : (byte)0;
            _log?.LogDebug("ASH ← RSTACK version={V} resetCause={R}", version, resetCause);
            // TrySetResult tolerates repeated RSTACKs and a null field when no handshake is
            // pending.
            _rstackTcs?.TrySetResult(true);
        }
        else if (ctrl == 0xC2)             // ERROR from NCP
        {
            _log?.LogError("ASH ← ERROR frame ctrl=0x{C:X2}", ctrl);
            SetState(AshConnectionState.Disconnected);
        }
    }

    private void HandleDataFrame(byte ctrl, byte[] ezspPayload)
    {
        byte frmNum = (byte)((ctrl >> 4) & 0x07);
        byte ackNum = (byte)(ctrl & 0x07);
        bool rFlag = (ctrl & 0x08) != 0; // set when NCP is retransmitting this frame
        _log?.LogTrace("ASH ← DATA frmNum={F} ackNum={A} rFlag={R} payloadLen={L}", frmNum, ackNum, rFlag, ezspPayload.Length);

        // ackNum in a received DATA frame acknowledges OUR DATA frames — process it here
        ProcessAck(ackNum, isNak: false);

        // A duplicate or skipped frame is NAKed and not delivered, so the payload reaches
        // FrameReceived at most once per sequence number.
        if (frmNum != _ackNum)
        {
            _log?.LogWarning("ASH ← Out-of-sequence: expected={E} got={G}", _ackNum, frmNum);
            SendNak();
            return;
        }

        // Good — advance our receive sequence and ACK
        _ackNum = (byte)((_ackNum + 1) & 0x07);
        SendAck();

        // Randomisation is an XOR with a fixed sequence, so applying it again restores the
        // original EZSP bytes.
        FrameReceived?.Invoke(Randomize(ezspPayload));
    }

    private void SendAck()
    {
        var ctrl = (byte)(0x80 | (_ackNum & 0x07)); // ACK frame
        SendShortFrame(ctrl);
        _log?.LogTrace("ASH → ACK ackNum={A}", _ackNum);
    }

    private void SendNak()
    {
        var ctrl = (byte)(0xA0 | (_ackNum & 0x07)); // NAK frame
        SendShortFrame(ctrl);
        _log?.LogTrace("ASH → NAK ackNum={A}", _ackNum);
    }

    /// <summary>Send a 4-byte ASH control frame (CTRL + CRC + FLAG).</summary>
    private void SendShortFrame(byte ctrl)
    {
        ushort crc = Crc16(new[] { ctrl }); // CRC over CTRL byte only
        // Stuffed like any frame: NAK 0xA0 has CRC 0x541A, whose low byte is CANCEL.
        byte[] frame = [.. Stuff([ctrl, (byte)(crc >> 8), (byte)(crc & 0xFF)]), Ash.FLAG];
        WriteRaw(frame, 0, frame.Length);
    }

    private void WriteRaw(byte[] buffer, int offset, int count)
    {
        // The lock serialises writes from senders, the read loop's ACK/NAK replies and the RST
        // task so frames never interleave on the wire.
        lock (_writeLock)
            _port.Write(buffer, offset, count);
    }

    // -------------------------------------------------------------------------
    // Static helpers
    // -------------------------------------------------------------------------

    // LFSR pseudo-random sequence used for ASH data randomisation
    private static readonly byte[] Rand = BuildRand();

    private static byte[] BuildRand()
    {
        var r = new byte[256];
        byte value = 0x42;
        for (var i = 0; i < 256; i++)
        {
            r[i] = value;
            // Shifts the value right and XORs in 0xB8 whenever the dropped low bit was 1; the
            // table covers 256 bytes, so Randomize indexes out of range for payloads longer than
            // that.
            value = ((value & 0x01) == 0)
                ? (byte)(value >> 1)
                : (byte)((value >> 1) ^ 0xB8);
        }

        return r;
    }

    internal static byte[] Randomize(byte[] data)
    {
        var result = new byte[data.Length];
        for (var i = 0; i < data.Length; i++)
            result[i] = (byte)(data[i] ^ Rand[i]);
        return result;
    }

    /// <summary>Byte-stuff control bytes: 0x7D/0x7E/0x11/0x13/0x18/0x1A → 0x7D, then the byte XOR&apos;d with 0x20.</summary>
    internal static byte[] Stuff(byte[] data)
    {
        var result = new List<byte>(data.Length + 4);
        foreach (var b in data)
        {
            // Any of these bytes inside a frame would be taken by the receiver as framing or flow
            // control, so they are escaped; for example 0x7E becomes 0x7D 0x5E.
            if (b is Ash.FLAG or Ash.ESCAPE or Ash.XON or Ash.XOFF or Ash.SUBSTITUTE or Ash.CANCEL)
            {
                result.Add(Ash.ESCAPE);
                result.Add((byte)(b ^ 0x20));
            }
            else
                result.Add(b);
        }

        return result.ToArray();
    }

    /// <summary>Reverse byte-stuffing: 0x7D XOR 0x20 → control byte.</summary>
    internal static byte[] Unstuff(byte[] data)
    {
        var result = new List<byte>(data.Length);
        var escape = false;
        foreach (var b in data)
        {
            if (escape)
            {
                result.Add((byte)(b ^ 0x20));
                escape = false;
            }
            else if (b == Ash.ESCAPE)
                escape = true;
            else
                result.Add(b);
        }

        return result.ToArray();
    }

    /// <summary>
    /// CRC-16/CCITT-FALSE: polynomial 0x1021, initial 0xFFFF, no reflection, no XOR-out.
    /// Verified against the known RST frame: CRC16([0xC0]) = 0x38BC.
    /// </summary>
    internal static ushort Crc16(ReadOnlySpan<byte> data)
    {
        const ushort polynomial = 0x1021;
        ushort crc = 0xFFFF;
        foreach (byte b in data)
        {
            crc ^= (ushort)(b << 8);
            for (var i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ polynomial) : (ushort)(crc << 1);
        }

        return crc;
    }

    private void SetState(AshConnectionState state)
    {
        // Repeated transitions to the same state raise no event.
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(state);
    }

    // SemaphoreSlim is IDisposable — must be disposed when the transport shuts down.
    public void Dispose()
    {
        _cts.Cancel();
        _txLock.Dispose();
        if (_port.IsOpen)
            _port.Close();
        _port.Dispose();
    }
}
