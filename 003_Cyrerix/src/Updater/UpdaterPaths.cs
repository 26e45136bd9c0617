namespace Cyrerix.Updater;

/// <summary>
/// Where the updater keeps what only it writes: its state (downloads, preflight scratch, replay file)
/// and its logs.
/// </summary>
public static class UpdaterPaths
{
    /// <summary>
    /// The state folder: the one systemd gives the unit (<c>StateDirectory=</c>, handed over as
    /// <c>STATE_DIRECTORY</c>), out of the service account's reach; else the data directory's update folder.
    /// </summary>
    public static string ResolveStateDir(string dataDir) =>
        Environment.GetEnvironmentVariable("STATE_DIRECTORY") is { Length: > 0 } state
            // systemd lists several folders separated by colons when the unit names several.
            ? state.Split(':')[0]
            : Path.Combine(dataDir, "update");

    /// <summary>
    /// The log folder: <c>logs</c> in a state folder of its own, else in the data directory.
    /// </summary>
    public static string LogDir(string stateDir, string dataDir) =>
        Path.Combine(Path.GetFullPath(stateDir) == Path.GetFullPath(Path.Combine(dataDir, "update")) ? dataDir : stateDir, "logs");
}
