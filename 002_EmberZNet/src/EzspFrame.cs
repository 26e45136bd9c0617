namespace EmberZNet;

/// <summary>A decoded EZSP frame.</summary>
public class EzspFrame
{
    public byte Sequence { get; set; }
    public byte FrameCtrl { get; set; }
    public ushort FrameId { get; set; }
    public byte[] Parameters { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Frame-control bits 3-4 equal to 2 mark a callback.
    /// </summary>
    public bool IsCallback => (FrameCtrl & 0x18) == 0x10;

    public override string ToString() =>
        $"EzspFrame[seq={Sequence} id=0x{FrameId:X4} cb={IsCallback} len={Parameters.Length}]";
}
