/*
 * Keeps a recipient list in memory: RefreshRecipientsAsync replaces it and SendAsync reads it, so
 * each send uses the list from the last refresh, and an empty list before the first one. SendAsync
 * wraps the body in the shared email template. When there is no recipient, or the mailer returns
 * no message, it logs a warning and returns instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Cyrerix.Data;

namespace Cyrerix.Services.Monitoring;

/// <summary>
/// Mails health alerts to the platform administrators: the owners and admins of the admin tenant
/// (<c>System:AdminTenantId</c>). The recipients are read again by <see cref="RefreshRecipientsAsync"/>,
/// which the watcher calls before every pass.
/// </summary>
public sealed class AdminHealthAlertSender : IHealthAlertSender
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly SmtpMailer _mailer;
    private readonly IConfiguration _config;
    private readonly ILogger<AdminHealthAlertSender> _log;
    private List<string> _recipients = [];

    public AdminHealthAlertSender(IDbContextFactory<ApplicationDbContext> dbFactory, SmtpMailer mailer,
                                  IConfiguration config, ILogger<AdminHealthAlertSender> log)
    {
        _dbFactory = dbFactory;
        _mailer = mailer;
        _config = config;
        _log = log;
    }

    /// <summary>
    /// This reflects only the mailer's setup; an empty recipient list still counts as configured.
    /// </summary>
    public bool IsConfigured => _mailer.IsConfigured;

    public async Task RefreshRecipientsAsync(CancellationToken ct)
    {
        // The admin tenant id defaults to 1 when System:AdminTenantId is not set.
        _recipients = await SystemAccess.AdminEmailsAsync(_dbFactory, _config.GetValue("System:AdminTenantId", 1), ct);
    }

    public async Task SendAsync(string subject, string bodyHtml, CancellationToken ct)
    {
        // The field is read once, so a refresh that runs during this send does not change the list
        // it uses.
        var to = _recipients;
        if (to.Count == 0)
        {
            _log.LogWarning("Health alert '{Subject}' not sent: the admin tenant has no owner or admin with an email address", subject);
            return;
        }

        var message = _mailer.Build(subject, EmailTemplate.Render(subject, bodyHtml), to);
        if (message is null)
        {
            _log.LogWarning("Health alert '{Subject}' not sent: no valid recipient address", subject);
            return;
        }
        await _mailer.SendAsync(message, ct);
    }
}
