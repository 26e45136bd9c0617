namespace Cyrerix.Edge;

/// <summary>
/// Frames binary messages pushed over the edge WebSocket so the edge can tell JPEG
/// snapshots apart from small binary control messages.
///
/// Wire format: single byte of flags (<see cref="EdgeFrameFlags"/>) prepended to the
/// payload.
/// </summary>
public static class EdgeFraming
{
    /// <summary>Max bytes accepted for an inbound binary snapshot message before disconnect. Bounds heap per-frame.</summary>
    public const int MaxSnapshotMessageBytes = 4 * 1024 * 1024;

    /// <summary>Max bytes accepted for an inbound text message before disconnect.</summary>
    public const int MaxTextMessageBytes = 64 * 1024;

    /// <summary>Flags byte + payload. See <see cref="EdgeFrameFlags"/> for the flag semantics.</summary>
    public static byte[] Frame(EdgeFrameFlags flags, ReadOnlySpan<byte> payload)
    {
        // One extra byte at index 0 for the flags, e.g. a 1000-byte JPEG becomes 1001 bytes.
        var buf = new byte[payload.Length + 1];
        buf[0] = (byte)flags;
        payload.CopyTo(buf.AsSpan(1));

        return buf;
    }

    /// <summary>False when the message is too short to carry a flags byte and payload — caller drops it.</summary>
    public static bool TryParse(ReadOnlyMemory<byte> message, out EdgeFrameFlags flags, out ReadOnlyMemory<byte> payload)
    {
        // A lone flags byte with no payload is rejected too, so a valid frame is always at least
        // two bytes.
        if (message.Length < 2)
        {
            flags = EdgeFrameFlags.None;
            payload = default;

            return false;
        }

        // The flags byte is cast as-is, so unknown bits pass through to the caller.
        flags = (EdgeFrameFlags)message.Span[0];
        // Slicing shares the caller's buffer, so the payload is only valid while that memory is.
        payload = message.Slice(1);

        return true;
    }
}
