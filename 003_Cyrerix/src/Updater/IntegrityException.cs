namespace Cyrerix.Updater;

/// <summary>
/// A downloaded archive that does not match the size and SHA-256 the signed manifest gives for it.
/// Nothing from it is unpacked.
/// </summary>
public sealed class IntegrityException : UpdateException
{
    public IntegrityException(string message) : base(message) { }
}
