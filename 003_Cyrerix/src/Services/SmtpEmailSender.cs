/*
 * Sends the account emails that ASP.NET Identity asks for, plus an account-deletion code, through
 * the shared SmtpMailer. Each public method only supplies a subject, heading, HTML body and
 * optional button, then hands off to SendAsync. SendAsync renders them with EmailTemplate, builds
 * the message and sends it. It returns false when mail is off or the address is rejected, and
 * rethrows any send failure.
 */
using System.Net;
using Cyrerix.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;

namespace Cyrerix.Services;

public sealed class SmtpEmailSender : IEmailSender<ApplicationUser>
{
    public SmtpEmailSender(SmtpMailer mailer, ILogger<SmtpEmailSender> log)
    {
        _mailer = mailer;
        _log = log;
    }

    /// <summary>
    /// SendAsync's Task&lt;bool&gt; is returned as a plain Task here, so Identity callers learn
    /// nothing of a false result and see only thrown failures.
    /// </summary>
    public Task SendConfirmationLinkAsync(ApplicationUser user, string email, string confirmationLink)
        => SendAsync(email, "[Cyrerix] Confirm your account", "Confirm your account",
            "<p style=\"margin:0 0 16px 0;\">Click the button below to confirm your Cyrerix account. If you did not create an account, you can safely ignore this email.</p>",
            "Confirm Account", confirmationLink);

    public Task SendPasswordResetLinkAsync(ApplicationUser user, string email, string resetLink)
        => SendAsync(email, "[Cyrerix] Reset your password", "Reset your password",
            "<p style=\"margin:0 0 16px 0;\">Click the button below to set a new password. This link expires shortly.<br><br>"
            + "If you did not request a password reset, you can safely ignore this email.</p>",
            "Reset Password", resetLink);

    /// <summary>
    /// The code is HTML-encoded before it goes into the markup. No button is passed, so the
    /// template gets null button text and URL.
    /// </summary>
    public Task SendPasswordResetCodeAsync(ApplicationUser user, string email, string resetCode)
        => SendAsync(email, "[Cyrerix] Password reset code", "Password reset code",
            "<p style=\"margin:0 0 8px 0;\">Use the code below to reset your password:</p>"
            + $"<p style=\"margin:0;font-size:24px;font-weight:700;letter-spacing:4px;color:#FFFFFF;\">{WebUtility.HtmlEncode(resetCode)}</p>");

    /// <summary>The code that confirms an account deletion; false when no mail is configured or the address is invalid.</summary>
    public Task<bool> SendAccountDeletionCodeAsync(string email, string code)
        => SendAsync(email, "[Cyrerix] Account deletion code", "Account deletion code",
            "<p style=\"margin:0 0 8px 0;\">Use the code below to confirm deleting your Cyrerix account. It expires in 10 minutes.</p>"
            + $"<p style=\"margin:0 0 16px 0;font-size:24px;font-weight:700;letter-spacing:4px;color:#FFFFFF;\">{WebUtility.HtmlEncode(code)}</p>"
            + "<p style=\"margin:0;\">If you did not ask to delete your account, ignore this email and change your password.</p>");

    private async Task<bool> SendAsync(string to, string subject, string heading, string bodyHtml,
        string? buttonText = null, string? buttonUrl = null)
    {
        // Checked first because SmtpMailer.SendAsync throws InvalidOperationException when no host
        // is set; this turns that case into a logged false.
        if (!_mailer.IsConfigured)
        {
            _log.LogWarning("SmtpEmailSender: SMTP is not configured — not sending {Subject} to {To}. "
                         + "Set Notifications:Smtp:Host.", subject, to);
            return false;
        }

        var message = _mailer.Build(subject, EmailTemplate.Render(heading, bodyHtml, buttonText, buttonUrl), [to]);
        // Build returns null only when no recipient is valid, and with the single recipient here
        // that means `to` itself was rejected.
        if (message == null)
        {
            _log.LogWarning("SmtpEmailSender: invalid recipient address for {Subject}", subject);
            return false;
        }

        try
        {
            await _mailer.SendAsync(message);
            _log.LogInformation("SmtpEmailSender: sent {Subject} to {To}", subject, to);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "SmtpEmailSender: failed to send {Subject} to {To}", subject, to);
            // Rethrown after logging so callers see the failure. SmtpMailer has already retried by
            // then, or it refused the send because of configuration or its open circuit.
            throw;
        }
    }

    private readonly SmtpMailer _mailer;
    private readonly ILogger<SmtpEmailSender> _log;
}
