using System.Security.Cryptography;
using System.Text;

namespace Cyrerix.Services.ApiKeys;

/// <summary>
/// The shape of an API key: <c>rvr_</c>, 8 characters of key id, an underscore and 43 characters
/// of secret, 56 in all. The key id finds the row; only a hash of the whole key is stored.
/// </summary>
public static class ApiKeyFormat
{
	public const string Prefix = "rvr_";
	public const int KeyIdLength = 8;
	public const int SecretLength = 43;
	public const int Length = 4 + KeyIdLength + 1 + SecretLength;

	// Lower-case base32, the [a-z2-9] form LogRedaction recognises.
	private const string KeyIdAlphabet = "abcdefghijklmnopqrstuvwxyz234567";
	private const string SecretAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

	/// <summary>A new key id and the full key that carries it.</summary>
	public static (string KeyId, string Key) Generate()
	{
		string keyId = RandomNumberGenerator.GetString(KeyIdAlphabet, KeyIdLength);
		string secret = RandomNumberGenerator.GetString(SecretAlphabet, SecretLength);
		return (keyId, Prefix + keyId + "_" + secret);
	}

	/// <summary>The stored form of a key: SHA-256 over the whole key, in lower-case hex.</summary>
	public static string Hash(string key)
		=> Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)));

	/// <summary>Whether a presented key hashes to the stored hash, compared in constant time.</summary>
	public static bool Verify(string presented, string storedHash)
		=> CryptographicOperations.FixedTimeEquals(
			Encoding.ASCII.GetBytes(Hash(presented)),
			Encoding.ASCII.GetBytes(storedHash ?? ""));

	/// <summary>Whether <paramref name="presented"/> has the shape of a key; if so, its key id.</summary>
	public static bool TryParse(string? presented, out string keyId)
	{
		keyId = "";
		if (presented is null || presented.Length != Length || !presented.StartsWith(Prefix, StringComparison.Ordinal)
			|| presented[Prefix.Length + KeyIdLength] != '_')
			return false;
		var id = presented.AsSpan(Prefix.Length, KeyIdLength);
		var secret = presented.AsSpan(Prefix.Length + KeyIdLength + 1);
		foreach (char c in id)
			if (!KeyIdAlphabet.Contains(c)) return false;
		foreach (char c in secret)
			if (!char.IsAsciiLetterOrDigit(c)) return false;
		keyId = id.ToString();
		return true;
	}

	/// <summary>The part of a key that may be shown and logged: the prefix and the key id.</summary>
	public static string Display(string keyId) => Prefix + keyId;
}
