using System.Text.RegularExpressions;

namespace Cyrerix;

/// <summary>
/// Find an API key in text.
/// </summary>
public static partial class Secrets
{
    /// <summary>
    /// A key wearing the service's own prefix: <c>rvr_</c>, an eight-character id, an underscore,
    /// then at least eight letters or digits.
    /// </summary>
    [GeneratedRegex(@"\brvr_([a-z2-9]{8})_[A-Za-z0-9]{8,}")]
    internal static partial Regex Key();
}
