using System.Diagnostics;

namespace Cyrerix.Updater;

/// <summary>
/// Gives a path the owner and group of its parent directory.
/// </summary>
/// <remarks>
/// Everything the updater writes next to the service's own files must be handed back to whoever
/// owns the directory. This shells out to <c>chown</c>.
/// </remarks>
public static class FileOwnership
{
    /// <summary>
    /// Makes each path belong to the owner and group of its parent directory. No-op on Windows.
    /// Missing paths are skipped.
    /// </summary>
    public static void MatchParent(params string[] files)
    {
        if (OperatingSystem.IsWindows()) return;
        // Links are kept even when their target is missing, because File.Exists follows the link
        // and would skip a dangling one; folders are kept too.
        foreach (string file in files.Where(f => File.Exists(f) || Directory.Exists(f) || SafeFiles.IsLink(f)))
        {
            string? parent = Path.GetDirectoryName(Path.GetFullPath(file));
            try
            {
                using Process? p = Process.Start(new ProcessStartInfo("chown", ["-h", "--reference", parent!, "--", file])
                {
                    UseShellExecute = false,
                });
                // The exit code is not checked, so a refused chown leaves the file as it was
                // without any error.
                p?.WaitForExit();
                // Best-effort: a chown that fails has nothing further to say about the pull that
                // produced the file.
            }
            catch (System.ComponentModel.Win32Exception) { }
        }
    }
}
