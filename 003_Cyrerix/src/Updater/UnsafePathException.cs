namespace Cyrerix.Updater;

/// <summary>
/// A path the updater refuses to use: a link where a real file or folder must be, or a place that
/// lies outside the folder it has to stay in.
/// </summary>
public sealed class UnsafePathException : IOException
{
    public UnsafePathException(string message) : base(message) { }
}
