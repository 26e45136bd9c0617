using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace Cyrerix.Services;

/// <summary>
/// Where the installation keeps its data and its site settings. The data directory comes from
/// <c>CYRERIX_DATA_DIR</c>, else <c>Cyrerix:DataDir</c>, else the content root; relative paths
/// in the settings (database, blobs, backups, certificates) resolve against it. The config
/// directory is the content root's <c>config</c> folder, when there is one: its appsettings files
/// overlay the ones beside the binary, so an update that replaces the binary keeps them.
/// </summary>
public static class DataPaths
{
	public const string DataDirVariable = "CYRERIX_DATA_DIR";

	private static string? _dataDir;

	/// <summary>The data directory the process resolved; before that, the environment's or the binary's.</summary>
	public static string DataDir =>
		_dataDir ?? Environment.GetEnvironmentVariable(DataDirVariable) ?? AppContext.BaseDirectory;

	/// <summary>The site settings folder, or null when the installation has none.</summary>
	public static string? ConfigDir { get; private set; }

	public static void InitializeConfigDir(string contentRoot)
	{
		var dir = Path.Combine(contentRoot, "config");
		ConfigDir = Directory.Exists(dir) ? dir : null;
	}

	/// <summary>Adds the config directory's appsettings files, last, so they win.</summary>
	public static void AddConfigDirectory(IConfigurationBuilder builder, string environment)
	{
		if (ConfigDir is null) return;
		builder.AddJsonFile(Path.Combine(ConfigDir, "appsettings.json"), optional: true);
		builder.AddJsonFile(Path.Combine(ConfigDir, $"appsettings.{environment}.json"), optional: true);
	}

	/// <summary>Resolves, creates and remembers the data directory; returns it.</summary>
	public static string InitializeDataDir(string contentRoot, string? configured)
	{
		var dir = Resolve(Environment.GetEnvironmentVariable(DataDirVariable) ?? configured ?? ".", contentRoot);
		Directory.CreateDirectory(dir);
		_dataDir = dir;
		return dir;
	}

	/// <summary>The data directory as a configuration built by <see cref="HostConfig"/> holds it.</summary>
	public static string DataDirFrom(IConfiguration config, string contentRoot) =>
		Resolve(config["Cyrerix:DataDir"] ?? Environment.GetEnvironmentVariable(DataDirVariable) ?? ".", contentRoot);

	/// <summary>A rooted path as it is; a relative one against <paramref name="baseDir"/>.</summary>
	public static string Resolve(string path, string baseDir) =>
		Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(baseDir, path));

	/// <summary>The connection string with a relative database file resolved against the data directory.</summary>
	public static string ResolveSqliteConnectionString(string connectionString, string dataDir)
	{
		var csb = new SqliteConnectionStringBuilder(connectionString);
		if (SqliteFile(csb.ToString()) is not null)
			csb.DataSource = Resolve(csb.DataSource, dataDir);
		return csb.ToString();
	}

	/// <summary>The database file a connection string names; null for an in-memory database.</summary>
	public static string? SqliteFile(string connectionString)
	{
		var csb = new SqliteConnectionStringBuilder(connectionString);
		return csb.Mode == SqliteOpenMode.Memory || string.IsNullOrEmpty(csb.DataSource) || csb.DataSource == ":memory:"
			? null
			: csb.DataSource;
	}
}
