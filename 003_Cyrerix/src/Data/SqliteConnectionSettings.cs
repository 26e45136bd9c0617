using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Cyrerix.Data;

/// <summary>
/// Applies the runtime-tuning PRAGMAs that don't belong in the persisted
/// database header. Every new connection (DI scope, startup path, extra
/// <c>DbContextFactory.CreateDbContext()</c> instance) picks these up, so
/// changing them here always reaches every caller.
/// Code that opens its own connection can apply the same pragmas
/// via <c>SqliteConnectionSettings.Apply</c>.
/// </summary>
public sealed class SqliteConnectionSettings : DbConnectionInterceptor
{
    /// <summary>
    /// Every PRAGMA the interceptor issues on a newly opened connection.
    /// </summary>
    public const string Pragmas = "PRAGMA synchronous=NORMAL;";

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        => Apply(connection);

    public override Task ConnectionOpenedAsync(
        DbConnection connection,
        ConnectionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        Apply(connection);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs on whatever connection it is handed, which must already be open; the command is
    /// disposed right after, so nothing lingers on the connection.
    /// </summary>
    public static void Apply(DbConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = Pragmas;
        cmd.ExecuteNonQuery();
    }
}
