using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Cyrerix.Services;

/// <summary>
/// The 6-digit codes that confirm an account deletion, one per user, valid for 10 minutes and
/// used up by a correct entry. The code is mailed to the user through SmtpMailer.
/// </summary>
public sealed class DeletionCodeStore(SmtpMailer mailer, ILogger<DeletionCodeStore> log)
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

    /// <summary>Mails the code to the user's address; false, logged, when it could not go out.</summary>
    public async Task<bool> MailCodeAsync(string? email, string code)
    {
        var message = mailer.IsConfigured
            ? mailer.Build("[Cyrerix] Account deletion code", EmailTemplate.Render("Account deletion code",
                "<p style=\"margin:0 0 8px 0;\">Use the code below to confirm deleting your Cyrerix account. It expires in 10 minutes.</p>"
                + $"<p style=\"margin:0 0 16px 0;font-size:24px;font-weight:700;letter-spacing:4px;color:#FFFFFF;\">{WebUtility.HtmlEncode(code)}</p>"
                + "<p style=\"margin:0;\">If you did not ask to delete your account, ignore this email and change your password.</p>"), [email ?? ""])
            : null;
        if (message is null)
        {
            log.LogWarning("DeletionCodeStore: no mail is configured or the address {Email} is invalid; the deletion code was not sent", email);
            return false;
        }
        try
        {
            await mailer.SendAsync(message);
            return true;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "DeletionCodeStore: failed to send the deletion code to {Email}", email);
            return false;
        }
    }

    public void ClearCode(string userId) => _codes.TryRemove(userId, out _);
}
