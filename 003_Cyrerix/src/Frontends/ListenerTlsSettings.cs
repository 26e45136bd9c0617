using System.Security.Cryptography.X509Certificates;
using Cyrerix.Services;

namespace Cyrerix.Frontends;

/// <summary>
/// The (optional) TLS config of a listener, read from one config section, plus the helper that turns it into a loadable
/// certificate.
/// </summary>
internal sealed record ListenerTlsSettings(bool Enabled, string? CertificatePath, string? KeyPath, string? Password)
{
    /// <param name="section">the config section to read.</param>
    public static ListenerTlsSettings From(IConfiguration config, string section) => new(
        config.GetValue(section + ":Enabled", false),
        config[section + ":CertificatePath"],
        config[section + ":KeyPath"],
        config[section + ":Password"]);

    /// <summary>Loads the certificate freshly on every call, its paths passed through <see cref="DataPaths.Resolve"/> so a relative
    /// one hangs off <paramref name="baseDir"/>. A PEM certificate is exported and re-imported as PKCS#12 so its key is
    /// keyset-backed.</summary>
    public X509Certificate2 Load(string baseDir)
    {
        // Checked before resolving so a whitespace path fails with a config message instead of a
        // file error.
        if (string.IsNullOrWhiteSpace(CertificatePath))
            throw new InvalidOperationException("Tls:CertificatePath is not set.");
        var certPath = DataPaths.Resolve(CertificatePath, baseDir);
        if (!File.Exists(certPath)) throw new InvalidOperationException($"The certificate file '{certPath}' does not exist.");
        // A blank key path counts as unset rather than resolving to the base directory.
        var keyPath = string.IsNullOrWhiteSpace(KeyPath) ? null : DataPaths.Resolve(KeyPath, baseDir);
        if (keyPath is not null && !File.Exists(keyPath)) throw new InvalidOperationException($"The key file '{keyPath}' does not exist.");
        X509Certificate2 loaded;
        // The extension alone selects the format; anything not .pfx or .p12 is read as PEM.
        if (Path.GetExtension(certPath).Equals(".pfx", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(certPath).Equals(".p12", StringComparison.OrdinalIgnoreCase))
            loaded = X509CertificateLoader.LoadPkcs12FromFile(
                certPath, Password, X509KeyStorageFlags.DefaultKeySet);
        else
        {
            // With no key path, the key is expected inside the certificate file; a password
            // selects the encrypted-PEM reader.
            using var read = string.IsNullOrEmpty(Password)
                ? X509Certificate2.CreateFromPemFile(certPath, keyPath)
                : X509Certificate2.CreateFromEncryptedPemFile(certPath, Password.AsSpan(), keyPath);
            // The exported PFX has no password, so the re-import passes null; the temporary
            // certificate is disposed by the using.
            loaded = X509CertificateLoader.LoadPkcs12(read.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.DefaultKeySet);
        }
        // A PFX or PEM without a key still loads, so this check is what rejects it; the loaded
        // certificate is disposed before throwing.
        if (!loaded.HasPrivateKey)
        {
            loaded.Dispose();
            throw new InvalidOperationException($"The certificate '{certPath}' has no private key (set Tls:KeyPath).");
        }
        return loaded;
    }

    /// <summary>Base dir for relative cert paths — <see cref="DataPaths.ConfigDir"/> when set, else the content root.</summary>
    public static string BaseDir(IHostEnvironment env) => DataPaths.ConfigDir ?? env.ContentRootPath;
}
