using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Cyrerix.Updater;

/// <summary>
/// A semantic version (major.minor.patch, an optional <c>-prerelease</c> and <c>+build</c>), ordered
/// by SemVer precedence: build metadata does not count, and a prerelease sorts before its release.
/// </summary>
public sealed record SemVersion(int Major, int Minor, int Patch, string? Prerelease, string? Build) : IComparable<SemVersion>
{
    public static SemVersion Parse(string text) =>
        TryParse(text, out var version) ? version : throw new FormatException($"'{text}' is not a semantic version.");

    /// <summary>Strict: no leading "v", no leading zeros in numbers, no empty identifiers.</summary>
    public static bool TryParse([NotNullWhen(true)] string? text, [NotNullWhen(true)] out SemVersion? version)
    {
        version = null;
        if (string.IsNullOrEmpty(text)) return false;
        string? build = null, prerelease = null;
        var core = text;
        var plus = core.IndexOf('+');
        if (plus >= 0)
        {
            build = core[(plus + 1)..];
            core = core[..plus];
            if (!Identifiers(build, numericRule: false)) return false;
        }
        var dash = core.IndexOf('-');
        if (dash >= 0)
        {
            prerelease = core[(dash + 1)..];
            core = core[..dash];
            if (!Identifiers(prerelease, numericRule: true)) return false;
        }
        var parts = core.Split('.');
        if (parts.Length != 3 || !Number(parts[0], out var major) || !Number(parts[1], out var minor) || !Number(parts[2], out var patch))
            return false;
        version = new SemVersion(major, minor, patch, prerelease, build);
        return true;
    }

    public int CompareTo(SemVersion? other)
    {
        if (other is null) return 1;
        var c = Major.CompareTo(other.Major);
        if (c == 0) c = Minor.CompareTo(other.Minor);
        if (c == 0) c = Patch.CompareTo(other.Patch);
        if (c != 0) return c;
        // A release outranks any of its prereleases.
        if (Prerelease is null || other.Prerelease is null)
            return Prerelease is null ? (other.Prerelease is null ? 0 : 1) : -1;
        var mine = Prerelease.Split('.');
        var theirs = other.Prerelease.Split('.');
        for (var i = 0; i < Math.Min(mine.Length, theirs.Length); i++)
        {
            var aNumeric = int.TryParse(mine[i], NumberStyles.None, CultureInfo.InvariantCulture, out var a);
            var bNumeric = int.TryParse(theirs[i], NumberStyles.None, CultureInfo.InvariantCulture, out var b);
            // Numeric identifiers compare as numbers and sort before alphanumeric ones.
            c = aNumeric && bNumeric ? a.CompareTo(b)
                : aNumeric ? -1
                : bNumeric ? 1
                : string.CompareOrdinal(mine[i], theirs[i]);
            if (c != 0) return c;
        }
        return mine.Length.CompareTo(theirs.Length);
    }

    public static bool operator <(SemVersion left, SemVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(SemVersion left, SemVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(SemVersion left, SemVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(SemVersion left, SemVersion right) => left.CompareTo(right) >= 0;

    /// <summary>The text it was parsed from, build metadata included, so it matches version strings stored elsewhere.</summary>
    public override string ToString() =>
        $"{Major}.{Minor}.{Patch}" + (Prerelease is null ? "" : "-" + Prerelease) + (Build is null ? "" : "+" + Build);

    private static bool Number(string s, out int value)
    {
        value = 0;
        return s.Length > 0 && (s.Length == 1 || s[0] != '0')
            && int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    private static bool Identifiers(string s, bool numericRule)
    {
        foreach (var id in s.Split('.'))
        {
            if (id.Length == 0 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')) return false;
            // Numeric prerelease identifiers carry no leading zeros.
            if (numericRule && id.Length > 1 && id[0] == '0' && id.All(char.IsAsciiDigit)) return false;
        }
        return true;
    }
}
