using System.ComponentModel.DataAnnotations;

namespace Cyrerix.Models;

// ── Passkeys ─────────────────────────────────────────────────────────────────

/// <summary>One registered passkey for a user, persisted in SQLite.</summary>
public class UserCredential
{
    public int Id { get; set; }

    /// <summary>
    /// Required marks the owning user as mandatory; the empty-string default only keeps the
    /// property non-null before it is assigned.
    /// </summary>
    [Required]
    public string UserId { get; set; } = "";

    /// <summary>Raw credential ID as returned by the authenticator.</summary>
    public byte[] CredentialId { get; set; } = Array.Empty<byte>();

    /// <summary>COSE-encoded public key.</summary>
    public byte[] PublicKey { get; set; } = Array.Empty<byte>();

    /// <summary>Replay-attack counter — must increase on every successful assertion.</summary>
    public uint SignCount { get; set; }

    /// <summary>AAGUID as a GUID string (authenticator model identifier).</summary>
    public string AaGuid { get; set; } = "00000000-0000-0000-0000-000000000000";

    /// <summary>User handle stored with the credential.</summary>
    public byte[] UserHandle { get; set; } = Array.Empty<byte>();

    /// <summary>Authenticator transports.</summary>
    public string Transports { get; set; } = "[]";   // JSON array of strings

    /// <summary>Optional friendly name shown in the sign-in UI.</summary>
    public string? FriendlyName { get; set; }

    /// <summary>
    /// Both timestamps default to the moment the object is created, in UTC; a freshly registered
    /// credential starts with LastUsed equal to RegTime.
    /// </summary>
    public DateTime RegTime    { get; set; } = DateTime.UtcNow;
    public DateTime LastUsed   { get; set; } = DateTime.UtcNow;
}
