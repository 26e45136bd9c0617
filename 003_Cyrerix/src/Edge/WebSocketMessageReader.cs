using System.Buffers;
using System.Net.WebSockets;

namespace Cyrerix.Edge;

/// Reads one whole WebSocket message off the wire as the bytes it arrived as, bounded by a
/// caller-given limit.
public static class WebSocketMessageReader
{
    /// The message <paramref name="ws"/> has pending:
    /// <list type="bullet">
    /// <item>a message that fits in ONE receive — the common case — is handed back over
    /// <paramref name="scratch"/> itself, no copy, so the caller must be done with it before the
    /// next read overwrites the bytes;</item>
    /// <item>a message spread over several receives is gathered into a buffer that grows with it,
    /// up to the limit <paramref name="maxBytes"/> gives for its type.</item></list>
    /// <returns><see langword="null"/> when the peer closed.</returns>
    public static async ValueTask<Message?> ReadAsync(WebSocket ws, byte[] scratch, Func<WebSocketMessageType, int> maxBytes, CancellationToken ct)
    {
        var first = await ws.ReceiveAsync(scratch, ct).ConfigureAwait(false);
        if (first.MessageType == WebSocketMessageType.Close)
        {
            return null;
        }

        // The limit is chosen from the first frame's type; later frames of the same message keep
        // it.
        var limit = maxBytes(first.MessageType);

        // The peer may not choose this process' memory by how much it sends.
        if (first.Count > limit)
        {
            throw new WebSocketMessageTooLargeException(limit);
        }

        if (first.EndOfMessage)
        {
            // No copy: Payload points into scratch and is valid only until the next ReadAsync.
            return new Message(first.MessageType, scratch.AsMemory(0, first.Count));
        }

        // Starts at twice the first frame, at least 1 KiB but never above the limit: 16 KiB first
        // frame with a 256 KiB limit gives 32 KiB.
        var accumulated = new ArrayBufferWriter<byte>(Math.Min(limit, Math.Max(first.Count * 2, 1024)));
        accumulated.Write(scratch.AsSpan(0, first.Count));

        WebSocketReceiveResult next;

        // The check is per receive: the piece that would cross the limit is rejected before it is
        // added to the buffer.
        do
        {
            next = await ws.ReceiveAsync(scratch, ct).ConfigureAwait(false);
            if (next.MessageType == WebSocketMessageType.Close)
            {
                // A close in mid-message discards the partial bytes and reports the peer as
                // closed.
                return null;
            }

            // Checked before writing, so the buffer never grows past the limit; with a 256 KiB
            // limit and 250 KiB gathered, a 16 KiB frame is rejected.
            if (accumulated.WrittenCount + next.Count > limit)
            {
                throw new WebSocketMessageTooLargeException(limit);
            }

            accumulated.Write(scratch.AsSpan(0, next.Count));
        } while (!next.EndOfMessage);

        return new Message(first.MessageType, accumulated.WrittenMemory);
    }

    /// One message. <paramref name="Payload"/> may alias the scratch buffer passed to
    /// <see cref="ReadAsync"/>, so it is only valid until the next read. <paramref name="Type"/>
    /// tells text from binary.
    public readonly record struct Message(WebSocketMessageType Type, ReadOnlyMemory<byte> Payload);
}

/// A WebSocket message larger than the reader's limit.
public sealed class WebSocketMessageTooLargeException(int limitInBytes) : Exception($"A WebSocket message exceeded the {limitInBytes}-byte limit.")
{
    public int Limit { get; } = limitInBytes;
}
