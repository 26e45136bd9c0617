/*
 * Serial port operations: open and close, clear buffers, set control lines, read one byte and
 * write a byte range.
 */
namespace EmberZNet;

internal interface ISerialPort : IDisposable
{
    bool IsOpen { get; }
    void Open();
    void Close();
    void DiscardBuffers();
    void SetControlLines();
    int ReadByte();
    void Write(byte[] buffer, int offset, int count);
}
