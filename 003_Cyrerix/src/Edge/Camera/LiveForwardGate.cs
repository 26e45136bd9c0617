namespace Cyrerix.Edge.Camera;

/// <summary>
/// Decides whether a chunk may be forwarded to listeners. A chunk reaching a listener with
/// a gap ahead of it corrupts the stream, so from the moment listeners appear the stream
/// is silent until a keyframe — then forwarding stays open until demand goes away and the
/// gate closes again.
/// </summary>
internal sealed class LiveForwardGate
{
  private bool _open;

  public bool ShouldForward(bool demanded, bool isKeyframe)
  {
    if (!demanded)
    {
      // Losing demand closes the gate, so the next listener waits for a fresh keyframe.
      _open = false;
      return false;
    }

    if (!_open)
      _open = isKeyframe;

    return _open;
  }
}
