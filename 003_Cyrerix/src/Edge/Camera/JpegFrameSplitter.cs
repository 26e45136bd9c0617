namespace Cyrerix.Edge.Camera;

/// <summary>
/// Splits a continuous MJPEG stream into complete JPEG images.
/// <para>
/// A valid JPEG consists of a sequence of segments, each introduced by a
/// <c>0xFF nn</c> marker: a length field follows every marker except the
/// standalone ones. Image data sits between <c>SOI</c> (<c>0xFF D8</c>) and
/// <c>EOI</c> (<c>0xFF D9</c>).
/// </para>
/// <para>
/// Two things make a marker scanner wrong if done naively:
/// </para>
/// <list type="bullet">
/// <item><description>
/// <b><c>0xFF D8</c> inside a segment's data.</b> An APPn segment (EXIF thumbnail,
/// XMP) can contain any bytes, so scanning those bytes for SOI starts a bogus frame
/// and then runs straight past the real EOI to the next image's.
/// </description></item>
/// <item><description>
/// <b>Restart markers (<c>0xFF D0</c>–<c>0xFF D7</c>) inside entropy data.</b>
/// Cameras with a small restart interval produce frames with many marker byte
/// pairs, so a "first EOI" splitter would chop a frame early.
/// </description></item>
/// </list>
/// <para>
/// So payload segments are skipped by their declared length, and inside entropy data
/// an <c>0xFF</c> is a byte stuffing (<c>0xFF 00</c>), an RST marker or a real
/// marker — only the last ends the entropy data.
/// </para>
/// </summary>
internal sealed class JpegFrameSplitter
{
  private readonly int _maxFrameBytes;
  /// <summary>
  /// Holds the current frame from its SOI onward; cleared on each emit or drop.
  /// </summary>
  private readonly MemoryStream _frame = new();

  private State _state;
  private bool _prevWasFf;
  private int _segmentRemaining;
  private bool _segmentIsSos;

  public JpegFrameSplitter(int maxFrameBytes = 4 * 1024 * 1024)
  {
    _maxFrameBytes = maxFrameBytes;
  }

  /// <summary>Frames that overran the size cap and were discarded.</summary>
  public long FramesDropped { get; private set; }

  public List<byte[]> Push(ReadOnlySpan<byte> data)
  {
    var frames = new List<byte[]>();

    foreach (var b in data)
    {
      if (_state == State.SeekSoi)
      {
        // Resync: nothing until a JPEG start, since restart markers are not valid
        // outside entropy data and a bare EOI closes nothing.
        if (_prevWasFf && b == 0xD8)
          BeginFrame();
        else
          _prevWasFf = b == 0xFF;

        continue;
      }

      _frame.WriteByte(b);
      // The cap is checked on every byte, so a frame is dropped as soon as it reaches the limit
      // plus one byte.
      if (_frame.Length > _maxFrameBytes)
      {
        // Runaway or not a JPEG stream at all — drop it and resync.
        Drop();
        continue;
      }

      switch (_state)
      {
        case State.ExpectMarkerPrefix:
          if (b == 0xFF)
            _state = State.MarkerCode;
          else
            Drop(); // a marker segment where the next marker should be
          break;

        case State.MarkerCode:
          HandleMarkerCode(b, frames);
          break;

        case State.LengthHigh:
          // JPEG segment lengths are big-endian and include their own two bytes.
          _segmentRemaining = b << 8;
          _state = State.LengthLow;
          break;

        case State.LengthLow:
          // A declared length of 2 leaves zero payload and goes straight to the next state; e.g.
          // 0x0010 leaves 14 bytes to skip.
          _segmentRemaining = (_segmentRemaining | b) - 2;
          if (_segmentRemaining < 0)
            Drop(); // length missing its own two bytes
          else
            _state = _segmentRemaining == 0 ? AfterSegment() : State.SkipSegment;
          break;

        case State.SkipSegment:
          // Payload byte — even one of 0xFF, 0xD9 or 0xD8 inside the data.
          if (--_segmentRemaining == 0)
            _state = AfterSegment();
          break;

        case State.Entropy:
          if (b == 0xFF)
            _state = State.EntropyMarker;
          break;

        case State.EntropyMarker:
          // Restart markers and stuffing keep the scan in entropy data; any other marker ends it.
          if (b == 0x00 || (b >= 0xD0 && b <= 0xD7))
            _state = State.Entropy; // stuffing or restart interval
          else if (b != 0xFF)
            HandleMarkerCode(b, frames);

          // 0xFF 0xFF is fill bytes; stay here and wait for the real marker.
          break;
      }
    }

    return frames;
  }

  /// <summary>Next state after a marker segment's payload (or length) is complete.</summary>
  private State AfterSegment() => _segmentIsSos ? State.Entropy : State.ExpectMarkerPrefix;

  private void HandleMarkerCode(byte code, List<byte[]> frames)
  {
    switch (code)
    {
      case 0xD9: // EOI — the frame is complete (thumbnail EOIs inside APPn never get here)
        frames.Add(_frame.ToArray());
        // The stream is kept and reused for the next frame rather than reallocated.
        _frame.SetLength(0);
        _state = State.SeekSoi;
        _prevWasFf = false;
        break;

      case 0xD8: // nested SOI — the previous frame never saw its EOI (reset or corruption)
        FramesDropped++;
        BeginFrame();
        break;

      case 0x01: // TEM
      case >= 0xD0 and <= 0xD7: // RST — standalone, no length, back in entropy data
        // After a standalone marker the next byte must be another marker's FF, or the frame is
        // dropped.
        _state = State.ExpectMarkerPrefix;
        break;

      case 0xFF: // fill byte — the marker code is still to come
        break;

      default:
        // Everything else carries a length: the variable-length tables, SOS (whose
        // entropy data follows its own length), and APPn segments whose payload can
        // legally hold 0xFF D8/D9 byte pairs.
        _segmentIsSos = code == 0xDA;
        _state = State.LengthHigh;
        break;
    }
  }

  private void BeginFrame()
  {
    _frame.SetLength(0);
    // The SOI already consumed in SeekSoi is written back so emitted frames start with FF D8.
    _frame.WriteByte(0xFF);
    _frame.WriteByte(0xD8);
    _state = State.ExpectMarkerPrefix;
    _prevWasFf = false;
  }

  private void Drop()
  {
    FramesDropped++;
    _frame.SetLength(0);
    _state = State.SeekSoi;
    _prevWasFf = false;
  }

  private enum State
  {
    /// <summary>Outside a frame: scanning for a standalone <c>FF D8</c>.</summary>
    SeekSoi,

    /// <summary>Inside a frame, at the start of a segment's marker prefix.</summary>
    ExpectMarkerPrefix,

    /// <summary>Inside a frame, marker prefix read.</summary>
    MarkerCode,

    LengthHigh,
    LengthLow,

    /// <summary>Inside a marker segment's payload — no markers apply, length-counted.</summary>
    SkipSegment,

    /// <summary>Entropy-coded data after SOS — only standalone markers end it.</summary>
    Entropy,

    EntropyMarker,
  }
}
