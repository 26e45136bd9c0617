using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Cyrerix.Services;

/// <summary>
/// The 6-digit codes that confirm an account deletion, one per user, valid for 10 minutes and
/// used up by a correct entry. The code is mailed to the user through SmtpEmailSender, as the reset mail goes.
/// </summary>
public sealed class DeletionCodeStore(SmtpEmailSender mail)
{
    private readonly ConcurrentDictionary<string, (string Code, DateTime Expires)> _codes = new();

    /// <summary>A new code for the user, replacing any earlier one.</summary>
    public string GenerateCode(string userId)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        _codes[userId] = (code, DateTime.UtcNow.AddMinutes(10));
        return code;
    }

    public bool ValidateCode(string userId, string code)
    {
        if (!_codes.TryGetValue(userId, out var entry) || entry.Expires < DateTime.UtcNow)
            return false;
        if (entry.Code != code)
            return false;
        _codes.TryRemove(userId, out _);
        return true;
    }

    /// <summary>Mails the code to the user's address; false when it could not go out (the sender logs why).</summary>
    public async Task<bool> MailCodeAsync(string? email, string code)
    {
        try
        {
            return await mail.SendAccountDeletionCodeAsync(email ?? "", code);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void ClearCode(string userId) => _codes.TryRemove(userId, out _);
}
