using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Cyrerix.Services;

/// <summary>
/// Decides whether self-service signup is open. Without a configured
/// Registration:InvitationKey, registration is closed. Setting a key opens signup,
/// but only for a caller who presents that exact key. The key is compared by hash
/// in constant time so its value cannot be recovered from response timing.
/// </summary>
public sealed class RegistrationPolicy
{
    public const int RecommendedMinKeyLength = 16;

    private readonly byte[]? _keyHash;

    public RegistrationPolicy(IConfiguration config, ILogger<RegistrationPolicy> log)
    {
        // Surrounding whitespace is trimmed, and a candidate is trimmed the same way in
        // IsValidInvitationKey, so stray spaces never decide a match.
        var key = config["Registration:InvitationKey"]?.Trim();

        if (string.IsNullOrEmpty(key))
        {
            log.LogInformation(
                "Self-service registration is closed (Registration:InvitationKey is not set).");
            return;
        }

        // A short key only produces a warning; registration still opens with it.
        if (key.Length < RecommendedMinKeyLength)
        {
            log.LogWarning(
                "Registration:InvitationKey is shorter than {Min} characters; use a longer random value.",
                RecommendedMinKeyLength);
        }

        _keyHash = Hash(key);
    }

    public bool IsOpen => _keyHash is not null;

    public bool IsValidInvitationKey(string? candidate)
    {
        if (_keyHash is null || string.IsNullOrEmpty(candidate))
            return false;

        // Both inputs are 32-byte SHA-256 digests, so equal lengths keep the comparison time
        // independent of the candidate key's length and content.
        return CryptographicOperations.FixedTimeEquals(_keyHash, Hash(candidate.Trim()));
    }

    private static byte[] Hash(string value) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(value));
}
