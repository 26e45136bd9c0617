namespace Cyrerix.Edge.Camera;

/// <summary>
/// The last few stderr lines of an ffmpeg process, kept for the reason a restart puts in the log —
/// and the one place that recognises an rtsp auth rejection in ffmpeg's own wording.
/// </summary>
internal sealed class FfmpegErrorTail
{
  /// <summary>How many lines are kept unless the caller asks for another number.</summary>
  public const int DefaultCapacity = 5;

  /// <summary>One line worth of the reason holds no more than this, however long ffmpeg's was.</summary>
  public const int MaxLineLength = 300;

  private readonly Queue<string> _lines = new();
  private readonly Lock _gate = new();
  private readonly string? _url;
  private readonly int _capacity;
  private volatile bool _credentialsRejected;

  public FfmpegErrorTail(string? url, int capacity = DefaultCapacity)
  {
    // A zero capacity would make the count test below never match and the queue grow without
    // bound.
    ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
    _url = url;
    _capacity = capacity;
  }

  /// <summary>Whether ffmpeg said the camera rejected the rtsp credentials.</summary>
  public bool CredentialsRejected => _credentialsRejected;

  /// <summary>
  /// Keeps a stderr line for the reason. ffmpeg is handed the account's rtsp password and builds
  /// its own failure lines out of its URL argument, so the password is taken out first — on any
  /// line — because this tail is echoed into the log.
  /// </summary>
  /// <returns>
  /// The line as kept — redacted and trimmed — so the caller logs exactly what was retained instead
  /// of scrubbing the text a second way; empty for a line with nothing worth keeping.
  /// </returns>
  public string Add(string line)
  {
    // Redacted before anything else, so neither the credential check nor the kept line ever sees
    // the password.
    var trimmed = RtspUrl.RedactText(line, _url).Trim();
    if (trimmed.Length == 0)
    {
      return string.Empty;
    }

    if (IsCredentialsRejected(trimmed))
    {
      _credentialsRejected = true;
    }

    // One pathological stderr line (a filter dumping a whole file in binary mode) would otherwise
    // grow the reason queue without bound and get echoed into logs in full.
    var clipped = trimmed.Length > MaxLineLength ? trimmed[..MaxLineLength] + "…" : trimmed;

    using (_gate.EnterScope())
    {
      // Drops the oldest line once full, keeping only the newest lines.
      if (_lines.Count == _capacity)
      {
        _lines.Dequeue();
      }

      _lines.Enqueue(clipped);
    }

    // Returns the unclipped line; only the stored copy is cut to the maximum length.
    return trimmed;
  }

  /// <summary>
  /// Whether a stderr line says the camera rejected the rtsp credentials: a "401 Unauthorized"
  /// response, or ffmpeg's own "authorization failed".
  /// </summary>
  internal static bool IsCredentialsRejected(string line) =>
    line.Contains("401", StringComparison.Ordinal)
    && line.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase)
    || line.Contains("authorization failed", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Lines joined oldest first, under the gate because Add may run on another thread.
  /// </summary>
  public override string ToString()
  {
    using (_gate.EnterScope())
    {
      return _lines.Count == 0 ? "(no output)" : string.Join(" | ", _lines);
    }
  }
}
