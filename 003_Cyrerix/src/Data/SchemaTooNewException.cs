using System.Globalization;

namespace Cyrerix.Data;

/// <summary>
/// Thrown at startup when the database schema level in
/// <c>_cyrerix_schema</c> is <em>higher</em> than the level this
/// binary knows about (binary too old to use the persisted DB safely).
///
/// Carries enough state that the catch site can show a useful banner
/// to the operator without re-running the migration check.
/// </summary>
public sealed class SchemaTooNewException : Exception
{
    /// <summary>The <c>level</c> read out of the DB's <c>_cyrerix_schema</c>.</summary>
    public int DbLevel { get; }

    /// <summary><c>min_binary_level</c> read out of the DB.</summary>
    public int MinBinaryLevel { get; }

    /// <summary>The level this binary was compiled against.</summary>
    public int BinaryLevel { get; }

    /// <summary>
    /// The message is built with the invariant culture so the three levels always render as plain
    /// digits, whatever the server locale; the properties below repeat the same values for a catch
    /// site.
    /// </summary>
    public SchemaTooNewException(int dbLevel, int minBinaryLevel, int binaryLevel)
        : base(string.Create(CultureInfo.InvariantCulture,
            $"Database schema level={dbLevel} (min_binary_level={minBinaryLevel}) " +
            $"is newer than this binary's level={binaryLevel}. " +
            $"Downgrading would risk data loss — refusing to start. Deploy a newer build."))
    {
        // Kept separately from the message so a caller can build its own banner without parsing
        // text.
        DbLevel = dbLevel;
        MinBinaryLevel = minBinaryLevel;
        BinaryLevel = binaryLevel;
    }
}
