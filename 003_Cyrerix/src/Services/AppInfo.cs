using System.Reflection;

namespace Cyrerix.Services;

/// <summary>The build's identity, stamped at build/publish time — reported by /health and logged at startup.</summary>
public static class AppInfo
{
    /// <summary>The updater edge protocol this build speaks.</summary>
    public const int EdgeProtocol = 3;
    /// <summary>Oldest edge protocol this build still serves.</summary>
    public const int MinEdgeProtocol = 2;

    /// <summary>Full informational version, optionally followed by +commit.</summary>
    private static readonly string Informational =
        typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0-dev";

    /// <summary>The SemVer part — what /health reports and the rollback guards compare.</summary>
    public static string Version { get; } = Informational.Split('+')[0];

    /// <summary>The source commit, shortened to 12 characters — null when unstamped.</summary>
    public static string? Commit { get; } =
        Informational.Contains('+') && Informational[(Informational.IndexOf('+') + 1)..] is { Length: > 0 } sha
            ? (sha.Length > 12 ? sha[..12] : sha)
            : null;

    /// <summary>The version, followed by the commit in parentheses when there is one.</summary>
    public static string Display => Commit is null ? Version : Version + " (" + Commit + ")";
}
