/*
 * Runs the built server against a temporary data directory to check how it starts. It checks the
 * JSON line printed by --version-json. It checks schema creation and that rows survive a restart.
 * It checks that the server refuses a database demanding a newer binary.
 */
using System.Text.Json;
using Cyrerix.Data;
using Cyrerix.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Cyrerix.Tests.Server;

public sealed class StartTests : IDisposable
{
    private readonly string _dataDir = Directory.CreateTempSubdirectory("cyrerix-").FullName;

    public void Dispose()
    {
        // Clears pooled SQLite connections so the file is released before the directory is
        // deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dataDir, recursive: true);
    }

    private ApplicationDbContext OpenDatabase() => new(new DbContextOptionsBuilder<ApplicationDbContext>()
        .UseSqlite($"Data Source={Path.Combine(_dataDir, "cyrerix.db")};Pooling=False").Options);

    [Fact]
    public async Task VersionJsonIsTheLineTheUpdaterReads()
    {
        using var p = ServerProcess.Run(_dataDir, null, "--version-json");
        var output = await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        Assert.Equal(0, p.ExitCode);
        // Other output may come first; the last line starting with { is the JSON one.
        var line = output.Split('\n').Last(l => l.TrimStart().StartsWith('{'));
        using var json = JsonDocument.Parse(line);
        Assert.Equal(SchemaMigrator.SchemaLevel, json.RootElement.GetProperty("schemaLevel").GetInt32());
        Assert.Equal(SchemaMigrator.MinBinaryLevel, json.RootElement.GetProperty("minBinaryLevel").GetInt32());
        Assert.False(string.IsNullOrEmpty(json.RootElement.GetProperty("version").GetString()));
        Assert.True(json.RootElement.GetProperty("edgeProtocol").GetInt32() > 0);
    }

    [Fact]
    public async Task StartCreatesTheSchemaAndARestartKeepsTheRows()
    {
        await using (var server = await ServerProcess.StartAsync(_dataDir))
            Assert.Contains("starting", server.Log);

        using (var db = OpenDatabase())
        {
            // SqlQueryRaw<string> reads a column named Value, hence the alias.
            var tables = db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToList();
            // Every table the EF model maps must exist after the first start.
            foreach (var table in db.Model.GetEntityTypes().Select(t => t.GetTableName()).OfType<string>())
                Assert.Contains(table, tables);
            Assert.Contains("SchemaVersion", tables);
            // ReadSchemaInfo is given the context's connection, opened here.
            db.Database.OpenConnection();
            Assert.Equal((SchemaMigrator.SchemaLevel, SchemaMigrator.MinBinaryLevel),
                SchemaMigrator.ReadSchemaInfo(db.Database.GetDbConnection()));
            db.Tenants.Add(new Tenant { Name = "Kept" });
            db.SaveChanges();
        }

        await using (await ServerProcess.StartAsync(_dataDir)) { }
        using (var db = OpenDatabase())
            Assert.Equal(["Kept"], db.Tenants.Select(t => t.Name).ToList());
    }

    [Fact]
    public async Task ADatabaseOfANewerReleaseStopsTheStart()
    {
        await using (await ServerProcess.StartAsync(_dataDir)) { }
        using (var db = OpenDatabase())
            db.Database.ExecuteSql($"UPDATE SchemaInfo SET MinBinaryLevel = {SchemaMigrator.SchemaLevel + 1}");

        using var p = ServerProcess.Run(_dataDir, null);
        // Both streams are drained so a full pipe cannot hold the process up.
        _ = p.StandardOutput.ReadToEndAsync();
        _ = p.StandardError.ReadToEndAsync();
        // The start must end within 60 s with the too-new exit code.
        Assert.True(p.WaitForExit(60_000));
        Assert.Equal(SchemaMigrator.ExitSchemaTooNew, p.ExitCode);
    }
}
