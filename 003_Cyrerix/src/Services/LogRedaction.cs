using System.Text.RegularExpressions;

namespace Cyrerix.Services;

/// <summary>
/// Shortens identifying strings before they reach the log. Full GUIDs and API keys stay in the
/// database, where retrieval needs them — in log files, which are copied into bug reports and
/// attached to public issues, the 8-character form is enough to correlate entries.
/// </summary>
public static partial class LogRedaction
{
    // Hyphenated and bare both — a bare GUID is exactly as identifying as the hyphenated form.
    [GeneratedRegex(@"\b([0-9a-fA-F]{8})-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{12}\b")]
    private static partial Regex GuidPattern();

    /// <summary>
    /// Keeps the "rvr_" prefix and the 8-character segment after it, and drops the secret tail of
    /// at least 8 characters.
    /// </summary>
    [GeneratedRegex(@"\brvr_([a-z2-9]{8})_[A-Za-z0-9]{8,}")]
    private static partial Regex ApiKeyPattern();

    /// <summary>Shortens GUIDs and API keys found inside free text such as exception messages,
    /// whose values are not structured log properties.</summary>
    public static string Redact(string? text)
    {
        // Null and empty both become "", so callers can log the result without a null check.
        if (string.IsNullOrEmpty(text))
            return "";
        // GUIDs are shortened first, then API keys. Each match keeps its first 8-character group
        // followed by "…".
        return ApiKeyPattern().Replace(GuidPattern().Replace(text, "$1…"), "rvr_$1_…");
    }

    /// <summary>First eight characters of a token, for log correlation.</summary>
    public static string Token(Guid token) => token.ToString("N")[..8] + "…";
}
