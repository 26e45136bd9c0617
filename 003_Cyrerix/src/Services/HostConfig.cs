using Microsoft.Extensions.Configuration;

namespace Cyrerix.Services;

/// <summary>
/// The shared path between the two ways the binary runs — the server and its <c>--backup</c>
/// mode. A backup opens the same database, so it has to resolve the same content root, the same
/// environment overlays and the same data directory as a server start, or it would back up
/// somewhere the server never wrote to. Having one method for that is what keeps the two in step.
/// </summary>
public static class HostConfig
{
	/// <summary>
	/// The content root — the current directory when it holds an appsettings.json, otherwise the
	/// binary's directory.
	/// </summary>
	public static string ContentRoot()
		=> File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json"))
			? Directory.GetCurrentDirectory()
			: AppContext.BaseDirectory;

	/// <summary>
	/// The Microsoft environment name, read from ASPNETCORE_ENVIRONMENT, then DOTNET_ENVIRONMENT,
	/// defaulting to Production, so a host and a backup pointed at one installation agree on it.
	/// </summary>
	public static string EnvironmentName()
		=> Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
		   ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
		   ?? "Production";

	/// <summary>
	/// Builds the configuration exactly as the host does — the same file set, in the same order,
	/// followed by the config directory overlay and the resolved data directory. Shared so a backup
	/// can never open the database at a different data directory than the server it is backing up.
	/// </summary>
	public static IConfiguration Build(string contentRoot, string[] args)
	{
		// Read once, so the appsettings overlay and the config directory overlay agree on the
		// environment name.
		var environment = EnvironmentName();

		var builder = new ConfigurationManager();
		builder.SetBasePath(contentRoot);
		// Later sources override earlier ones: base file, environment file, environment variables,
		// command line, then the config directory.
		builder.AddJsonFile("appsettings.json", optional: true);
		builder.AddJsonFile($"appsettings.{environment}.json", optional: true);
		builder.AddEnvironmentVariables();
		// Only --key=value arguments are passed; bare flags such as --backup or --include-blobs
		// are not configuration.
		builder.AddCommandLine(args.Where(a => a.StartsWith("--", StringComparison.Ordinal) && a.Contains('=')).ToArray());
		DataPaths.InitializeConfigDir(contentRoot);
		DataPaths.AddConfigDirectory(builder, environment);
		// The resolved data directory is written back into the configuration, so later readers of
		// Cyrerix:DataDir get the directory actually used.
		builder["Cyrerix:DataDir"] = DataPaths.InitializeDataDir(contentRoot, builder["Cyrerix:DataDir"]);

		return builder;
	}
}
