using Microsoft.Extensions.Logging;

namespace EmberZNet;

public partial class AshLayer
{
    // -------------------------------------------------------------------------
    // Background receive loop
    // -------------------------------------------------------------------------

    /// <summary>
    /// Read bytes from the port until cancelled and feed them to <see cref="ProcessRxByte"/>,
    /// which assembles frames at each FLAG and handles CANCEL, SUBSTITUTE, XON and XOFF.
    /// The loop outlives a closed port so <see cref="ReopenAsync"/> can reuse it; repeated read
    /// failures on an open port, or the port vanishing while connected, mark the link Failed.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken ct)
    {
        int failures = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (!_port.IsOpen)
                {
                    HandlePortClosed();
                    await Task.Delay(PortClosedPollMs, ct).ConfigureAwait(false);
                    continue;
                }

                int b;
                try
                {
                    b = _port.ReadByte();
                }
                catch (TimeoutException)
                {
                    // Idle line: the adapter's read timeout only bounds how long a cancel waits.
                    failures = 0;
                    continue;
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex) when (!_port.IsOpen)
                {
                    // Closed under us (reopen, unplug): the next iteration decides what it means.
                    _log?.LogDebug("ASH read on closed port: {M}", ex.Message);
                    continue;
                }
                catch (Exception ex)
                {
                    failures++;
                    _rxBuf.Clear(); // bytes around a read error cannot be trusted
                    _log?.LogWarning("ASH read error {N}/{Max}: {M}", failures, ReadFailuresBeforeLinkLost, ex.Message);
                    if (failures >= ReadFailuresBeforeLinkLost)
                    {
                        _log?.LogError(ex, "ASH link lost after {N} consecutive read errors", failures);
                        failures = 0;
                        SetState(AshConnectionState.Failed);
                    }

                    // Backoff doubles from the minimum per consecutive failure, capped at the maximum.
                    int delay = Math.Min(ReadErrorMaxDelayMs, ReadErrorMinDelayMs << Math.Clamp(failures - 1, 0, 16));
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                    continue;
                }

                failures = 0;
                if (b < 0)
                {
                    // End of stream: nothing to read until the port delivers again.
                    await Task.Delay(PortClosedPollMs, ct).ConfigureAwait(false);
                    continue;
                }

                try
                {
                    ProcessRxByte((byte)b);
                }
                catch (Exception ex)
                {
                    // A fault while handling one frame (e.g. a subscriber throwing) must not stop
                    // reception; that frame is dropped and the next starts clean.
                    _rxBuf.Clear();
                    _log?.LogError(ex, "ASH frame handling error");
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Normal shutdown via Disconnect/Dispose.
        }

        _log?.LogDebug("ASH read loop stopped");
    }

    private void HandlePortClosed()
    {
        _rxBuf.Clear();
        // Connect/Reopen move to Connecting before closing the port, and Disconnect cancels the
        // loop first, so a closed port while still Connected means the device went away.
        if (State == AshConnectionState.Connected)
        {
            _log?.LogError("ASH serial port closed unexpectedly — link lost");
            SetState(AshConnectionState.Failed);
        }
    }
}
