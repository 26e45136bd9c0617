using System.Globalization;
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;

namespace Cyrerix.Services;

/// <summary>
/// The bot check of the sign-in and sign-up forms (fields in Shared/BotTrapFields). A form carries a
/// signed token with the time it was issued, a proof the page script works out from the token when
/// the form is posted, and a decoy field people never see and bots tend to fill in.
/// </summary>
public sealed class BotTrap
{
    /// <summary>A form older than this is refused as expired and has to be loaded again.</summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(2);

    private readonly IDataProtector _protector;

    public BotTrap(IDataProtectionProvider provider) => _protector = provider.CreateProtector("Cyrerix.BotTrap");

    /// <summary>A token for a form rendered now.</summary>
    public string IssueToken() => _protector.Protect(DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The proof for a token: FNV-1a (32 bit) over its characters in lower-case hex, the same sum
    /// the submit handler in App.razor computes.
    /// </summary>
    public static string ProofFor(string token)
    {
        var hash = 2166136261u;
        foreach (var c in token)
        {
            hash ^= c;
            hash *= 16777619u;
        }
        return hash.ToString("x", CultureInfo.InvariantCulture);
    }

    public BotTrapResult Check(string? token, string? proof, string? website)
    {
        if (!string.IsNullOrEmpty(website))
            return BotTrapResult.DecoyFilled;
        if (string.IsNullOrEmpty(proof))
            return BotTrapResult.NoProof;

        long issued;
        try
        {
            issued = long.Parse(_protector.Unprotect(token ?? ""), CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or OverflowException)
        {
            return BotTrapResult.BadToken;
        }

        if (proof != ProofFor(token!))
            return BotTrapResult.NoProof;
        if (DateTime.UtcNow.Ticks - issued > MaxAge.Ticks)
            return BotTrapResult.Expired;
        return BotTrapResult.Passed;
    }
}
