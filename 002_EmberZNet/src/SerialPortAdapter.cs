/*
 * Wraps a SerialPort behind ISerialPort and fixes the line format at 8 data bits, no parity, one
 * stop bit and XOn/XOff flow control.
 */
using System.IO.Ports;

namespace EmberZNet;

/// <summary>Adapts <see cref="SerialPort"/> to <see cref="ISerialPort"/>.</summary>
internal sealed class SerialPortAdapter : ISerialPort, IDisposable
{
    private readonly SerialPort _port;

    public SerialPortAdapter(string portName, int baudRate)
    {
        // With a 100 ms read timeout, ReadByte throws TimeoutException when no byte arrives in
        // time, so callers that poll it must handle that.
        _port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
        {
            ReadTimeout  = 100,
            WriteTimeout = 2000,
            Handshake    = Handshake.XOnXOff,
            RtsEnable    = true,
            DtrEnable    = true
        };
    }

    public bool IsOpen => _port.IsOpen;

    public void Open() => _port.Open();

    public void Close() => _port.Close();

    public void DiscardBuffers()
    {
        _port.DiscardInBuffer();
        _port.DiscardOutBuffer();
    }

    /// <summary>
    /// Raises DTR and RTS again, as the constructor does.
    /// </summary>
    public void SetControlLines()
    {
        _port.DtrEnable = true;
        _port.RtsEnable = true;
    }

    public int ReadByte() => _port.ReadByte();

    public void Write(byte[] buffer, int offset, int count) => _port.Write(buffer, offset, count);

    public void Dispose() => _port.Dispose();
}
