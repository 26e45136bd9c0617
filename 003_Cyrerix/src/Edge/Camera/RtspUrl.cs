using System.Text.RegularExpressions;

namespace Cyrerix.Edge.Camera;

/// <summary>
/// The one check that keeps an operator-supplied RTSP URL an RTSP URL — and the one place
/// its userinfo is taken out of anything that can be logged.
/// </summary>
/// <remarks>
/// The URL is handed to ffmpeg, so what has to hold is that ffmpeg only ever reaches RTSP,
/// and never a file on the server's disk or another protocol — <c>file:///etc/passwd</c> is
/// a valid "URL" and would let ffmpeg read the host's files.
/// </remarks>
public static partial class RtspUrl
{
  /// <summary>The longest URL accepted.</summary>
  public const int MaxLength = 2048;

  /// <summary>
  /// Whether <paramref name="url"/> is a URL ffmpeg can be handed to read a camera with.
  /// On failure <paramref name="error"/> says why, in a form fit to return to whoever set it.
  /// </summary>
  public static bool TryValidate(string? url, out string? error)
  {
    error = null;

    if (string.IsNullOrWhiteSpace(url))
    {
      error = "RTSP URL is empty.";
      return false;
    }

    if (url.Length > MaxLength)
    {
      error = $"RTSP URL must be at most {MaxLength} characters.";
      return false;
    }

    foreach (var c in url)
    {
      // A camera's RTSP URL has none of these, and refusing them keeps the URL a single,
      // unquoted ffmpeg argument that cannot end a quoted argument early.
      if (char.IsControl(c) || char.IsWhiteSpace(c) || c is '"' or '\'' or '\\' or '`')
      {
        error = "RTSP URL must not contain spaces, quotes, backslashes or control characters.";
        return false;
      }
    }

    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
    {
      error = "RTSP URL is not a valid absolute URL.";
      return false;
    }

    // Scheme checked after parsing so only rtsp and rtsps reach ffmpeg; file and other protocols
    // are refused.
    if (!uri.Scheme.Equals("rtsp", StringComparison.OrdinalIgnoreCase)
      && !uri.Scheme.Equals("rtsps", StringComparison.OrdinalIgnoreCase))
    {
      error = "RTSP URL must start with rtsp:// or rtsps://.";
      return false;
    }

    if (string.IsNullOrEmpty(uri.Host))
    {
      error = "RTSP URL must include a host.";
      return false;
    }

    return true;
  }

  /// <summary>Whether <paramref name="url"/> would pass <see cref="TryValidate"/>.</summary>
  public static bool IsValid(string? url) => TryValidate(url, out _);

  /// <summary>
  /// The same URL with its userinfo replaced by <c>***</c>, fit for logs and error messages.
  /// </summary>
  public static string Redact(string? url)
  {
    if (string.IsNullOrEmpty(url))
    {
      return string.Empty;
    }

    var scheme = url.IndexOf("://", StringComparison.Ordinal);
    if (scheme < 0)
    {
      // Text with no scheme separator is returned unchanged, not redacted.
      return url;
    }

    var authorityStart = scheme + 3;
    var authorityEnd = url.IndexOfAny(['/', '?', '#'], authorityStart);
    var authority = authorityEnd < 0 ? url.Length : authorityEnd;

    if (authority <= authorityStart)
    {
      return url;
    }

    // The last '@' in the authority, not the first: a username may itself carry one.
    var at = url.LastIndexOf('@', authority - 1, authority - authorityStart);
    return at < 0 ? url : url[..authorityStart] + "***" + url[at..];
  }

  /// <summary>
  /// Any <c>rtsp(s)://user:pass@host</c> occurrence in arbitrary text, userinfo replaced with
  /// <c>***</c> — ffmpeg builds its own failure reason out of the URL argument it was handed,
  /// so what the pipeline reports back is redacted before it is stored or logged.
  /// </summary>
  public static string RedactText(string? text, string? url = null)
  {
    if (string.IsNullOrEmpty(text))
    {
      return string.Empty;
    }

    // Group 1 keeps the scheme; the character class stops at whitespace, '/', '?' or '#', so only
    // the authority's userinfo is replaced.
    text = CredentialsInText().Replace(text, "$1***@");

    // The dialled URL's userinfo, wherever it appears on its own.
    var credential = UserInfo(url);
    // Userinfo shorter than four characters is left alone, since replacing so short a string would
    // mask unrelated text.
    return credential.Length < 4 ? text : text.Replace(credential, "***", StringComparison.Ordinal);
  }

  /// <summary>The userinfo portion of <paramref name="url"/> — everything before its last '@'.</summary>
  private static string UserInfo(string? url)
  {
    if (string.IsNullOrEmpty(url))
    {
      return string.Empty;
    }

    var scheme = url.IndexOf("://", StringComparison.Ordinal);
    if (scheme < 0)
    {
      return string.Empty;
    }

    var authorityStart = scheme + 3;
    var authorityEnd = url.IndexOfAny(['/', '?', '#'], authorityStart);
    var authority = authorityEnd < 0 ? url.Length : authorityEnd;

    if (authority <= authorityStart)
    {
      return string.Empty;
    }

    var at = url.LastIndexOf('@', authority - 1, authority - authorityStart);
    // Returns the whole userinfo, user and password together, without the '@'.
    return at < 0 ? string.Empty : url[authorityStart..at];
  }

  [GeneratedRegex(@"(rtsps?://)[^\s/?#]*@", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
  private static partial Regex CredentialsInText();
}
