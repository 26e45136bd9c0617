namespace Cyrerix.Edge.Camera;

/// <summary>
/// Reads ffmpeg stdout in chunks and forwards each chunk together with a "contains a
/// keyframe" flag. On the first chunk the flag is always set so an arming reader starts at
/// a known-good point even if ffmpeg races us on the very first read.
/// </summary>
internal sealed class FfmpegStreamReader
{
  private const int ReadBufferSize = 64 * 1024;

  private readonly Stream _stdout;
  private readonly Action<byte[], bool> _onChunk;
  private readonly TsKeyframeDetector _keyframes = new();

  public FfmpegStreamReader(Stream stdout, Action<byte[], bool> onChunk)
  {
    _stdout = stdout;
    _onChunk = onChunk;
  }

  public async Task RunAsync(CancellationToken ct)
  {
    var buf = new byte[ReadBufferSize];
    var first = true;

    while (!ct.IsCancellationRequested)
    {
      int read;
      try
      {
        // Any read failure, not only cancellation, ends the loop; the caller sees RunAsync
        // complete as if at end of stream.
        read = await _stdout.ReadAsync(buf, ct);
      }
      catch (OperationCanceledException)
      {
        break;
      }
      catch
      {
        break;
      }

      if (read == 0)
        break; // EOF — ffmpeg ended

      // Each chunk gets its own array because buf is reused on the next read while the callback
      // may keep the chunk.
      var copy = new byte[read];
      Buffer.BlockCopy(buf, 0, copy, 0, read);

      // The first chunk is always flagged a keyframe, even when the detector finds none in it.
      var isKey = _keyframes.ContainsKeyframe(copy) || first;
      first = false;

      _onChunk(copy, isKey);
    }
  }
}
