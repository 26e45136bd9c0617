using System.IO;
using Microsoft.Extensions.Configuration;
using Cyrerix.Services.Backup;

namespace Cyrerix.Services;

/// <summary>
/// The <c>--backup</c> command line mode — the same binary that serves Cyrerix, run once, taking a
/// consistent copy of its state instead of serving.
///
/// Its settings overlay the appsettings layers exactly as the host's do, so it resolves the same
/// data directory and backs up what the server has.
/// </summary>
public static class BackupCommand
{
	public static int Run(string[] args)
	{
		var contentRoot = HostConfig.ContentRoot();
		var configuration = HostConfig.Build(contentRoot, args);
		var options = BackupOptions.From(configuration);

		// When --backup is absent IndexOf returns -1 and the check reads args[0] as the
		// destination.
		var explicitDestination = Array.IndexOf(args, "--backup");
		// A following argument that is not itself a flag is the destination; otherwise the
		// configured path, or "backups", resolved under the data directory.
		var folder = explicitDestination + 1 < args.Length && !args[explicitDestination + 1].StartsWith("--", StringComparison.Ordinal)
			? Path.GetFullPath(args[explicitDestination + 1])
			: DataPaths.Resolve(string.IsNullOrWhiteSpace(options.Path) ? "backups" : options.Path, DataPaths.DataDir);

		try
		{
			var sources = BackupSources.From(configuration, DataPaths.DataDir, contentRoot);
			var result = BackupSet.Create(sources, folder, args.Contains("--include-blobs"), DateTime.UtcNow);

			Console.WriteLine($"Backup: {result.Folder}");
			foreach (var file in result.Manifest.Files)
				Console.WriteLine($"  {file.Path} ({file.Size} bytes)");

			if (args.Contains("--include-blobs") && !result.Manifest.IncludesBlobs)
				Console.WriteLine("  There is no image store (blobs.db) to include.");

			Console.WriteLine($"Restore it with: Cyrerix --restore \"{result.Folder}\" --yes   (server stopped)");
			return 0;
		}
		catch (Exception exception)
		{
			// Only the message is printed and exit code 1 returned, so scripts can detect failure
			// from the exit code.
			Console.Error.WriteLine("Backup failed: " + exception.Message);
			return 1;
		}
	}
}
