using System.Net.Sockets;

namespace EmberZNet;

/// <summary>
/// Adapts a TCP stream to <see cref="ISerialPort"/>, for a radio reached over the network
/// (<c>tcp:host:port</c>, e.g. a serial-to-network gateway).
/// </summary>
internal sealed class TcpPortAdapter : ISerialPort, IDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly byte[] _buffer = new byte[4096];
    private int _pos, _len;
    private TcpClient? _client;

    public TcpPortAdapter(string portName)
    {
        // "tcp:host:port"; the port follows the last colon, so an IPv6 host may be given in brackets.
        var address = portName["tcp:".Length..];
        var colon = address.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(address[(colon + 1)..], out _port) || _port is < 1 or > 65535)
            throw new ArgumentException($"Expected tcp:host:port, got '{portName}'.", nameof(portName));
        _host = address[..colon].Trim('[', ']');
    }

    public bool IsOpen => _client is not null;

    public void Open()
    {
        if (_client is not null) throw new InvalidOperationException("The port is already open.");
        var client = new TcpClient { NoDelay = true };
        try
        {
            using var timeout = new CancellationTokenSource(5000);
            client.ConnectAsync(_host, _port, timeout.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            client.Dispose();
            throw new TimeoutException($"No connection to {_host}:{_port} within 5 s.");
        }
        catch
        {
            client.Dispose();
            throw;
        }
        _pos = _len = 0;
        _client = client;
    }

    public void Close()
    {
        var client = Interlocked.Exchange(ref _client, null);
        client?.Dispose();
    }

    public void DiscardBuffers()
    {
        _pos = _len = 0;
        var socket = _client?.Client;
        while (socket is { Available: > 0 })
            socket.Receive(_buffer);
    }

    /// <summary>A stream has no DTR or RTS lines.</summary>
    public void SetControlLines() { }

    public int ReadByte()
    {
        if (_pos == _len)
        {
            var socket = (_client ?? throw new InvalidOperationException("The port is closed.")).Client;
            // As the serial port's 100 ms read timeout: an idle line throws TimeoutException.
            if (!socket.Poll(100_000, SelectMode.SelectRead)) throw new TimeoutException();
            _len = socket.Receive(_buffer);
            _pos = 0;
            if (_len == 0)
            {
                // The far end closed the stream: the port is closed, as when a serial device goes away.
                Close();
                throw new IOException($"The connection to {_host}:{_port} was closed.");
            }
        }
        return _buffer[_pos++];
    }

    public void Write(byte[] buffer, int offset, int count)
        => (_client ?? throw new InvalidOperationException("The port is closed.")).Client.Send(buffer, offset, count, SocketFlags.None);

    public void Dispose() => Close();
}
