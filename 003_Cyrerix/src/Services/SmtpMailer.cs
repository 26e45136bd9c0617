using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MimeKit;
using MimeKit.Text;

namespace Cyrerix.Services;

/// <summary>Sends mail over SMTP, configured under `Notifications:Smtp`. An empty Host leaves
/// mail disabled, so notifications and account email degrade to logging.</summary>
public sealed class SmtpMailer
{
    private const int BreakerThreshold = 3;
    private const int MaxAttempts = 3;

    public SmtpMailer(IConfiguration config, ILogger<SmtpMailer> log)
    {
        _log = log;
        var smtp = config.GetSection("Notifications:Smtp");
        _host = smtp["Host"] ?? "";
        // A missing or unparseable Port falls back to 25.
        _port = int.TryParse(smtp["Port"], out var p) ? p : 25;
        From = smtp["From"] ?? "cyrerix@localhost";
        _username = smtp["Username"] ?? "";
        _password = smtp["Password"] ?? "";
        // SSL defaults on. Only a value parsing as false turns it off, so "no" or "0" leave it
        // enabled.
        _enableSsl = !bool.TryParse(smtp["EnableSsl"], out var ssl) || ssl;
        // Insecure auth is on only when the value parses as true.
        _allowInsecureAuth = bool.TryParse(smtp["AllowInsecureAuth"], out var insecure) && insecure;

        // A configuration `AuthRefusal` below would refuse is reported here at startup,
        // rather than only once mail finally needs to get out.
        if (IsConfigured && AuthRefusal(HasCredentials, _enableSsl, _allowInsecureAuth) is { } reason)
            _log.LogError("SmtpMailer: no mail will be sent. {Reason}", reason);
    }

    public string From { get; }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_host);

    private bool HasCredentials => !string.IsNullOrWhiteSpace(_username);

    /// <summary>How the connection is secured: TLS from the start on port 465, STARTTLS on any
    /// other port, and nothing when SSL is off.</summary>
    internal static SecureSocketOptions SocketOptionsFor(bool enableSsl, int port) =>
        enableSsl ? (port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls)
                  : SecureSocketOptions.None;

    /// <summary>Why logging in isn't going to happen, when it won't — or `null` when it can:
    /// credentials are only sent over an encrypted connection, unless `AllowInsecureAuth` is set.</summary>
    internal static string? AuthRefusal(bool hasCredentials, bool isSecure, bool allowInsecureAuth) =>
        !hasCredentials || isSecure || allowInsecureAuth ? null
            : "The connection to the mail relay is not encrypted, so the user name and password are "
              + "not sent over it. Set Notifications:Smtp:EnableSsl to true, remove Username and "
              + "Password for a relay that needs none, or set Notifications:Smtp:AllowInsecureAuth "
              + "to true to send them in clear text.";

    /// <summary>A message to each valid address given, or `null` when none of them are.</summary>
    public MimeMessage? Build(string subject, string htmlBody, IEnumerable<string> recipients)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress("Cyrerix", From));
        message.Subject = subject;
        message.Body = new TextPart(TextFormat.Html) { Text = htmlBody };

        foreach (var raw in recipients.Where(a => !string.IsNullOrWhiteSpace(a)))
        {
            // MailboxAddress throws FormatException on an unparseable address. That address is
            // skipped and the rest are kept.
            try { message.To.Add(new MailboxAddress("", raw.Trim())); }
            catch (FormatException) { _log.LogWarning("SmtpMailer: skipping invalid email address {Address}", raw.Trim()); }
        }

        return message.To.Count == 0 ? null : message;
    }

    /// <summary>
    ///   The send, with up to three attempts and a short backoff between them. After
    ///   three sends in a row have failed, mail is suppressed for `BreakerResetAfter`,
    ///   then a single probe is let through. A configuration problem is not retried.
    /// </summary>
    public async Task SendAsync(MimeMessage message, CancellationToken ct = default)
    {
        if (!IsConfigured) throw new InvalidOperationException("Notifications:Smtp:Host is not configured.");

        // The failure counter and opening time are read without a lock. After the reset window,
        // every concurrent caller passes as a probe and not only one.
        if (_consecutiveFailures >= BreakerThreshold)
        {
            if (DateTime.UtcNow - _circuitOpenedAt < BreakerResetAfter)
            {
                _log.LogWarning("SmtpMailer: SMTP circuit is open — skipping send until {Reset:u}",
                    _circuitOpenedAt + BreakerResetAfter);
                throw new InvalidOperationException("SMTP circuit breaker is open.");
            }
            _log.LogInformation("SmtpMailer: SMTP circuit half-open — probing");
        }

        Exception? last = null;
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                await SendOnceAsync(message, ct);
                // Any success closes the circuit.
                Interlocked.Exchange(ref _consecutiveFailures, 0);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The caller's cancellation stops retrying and does not count as a failure.
                throw;
            }
            catch (SmtpConfigurationException ex)
            {
                _log.LogError("SmtpMailer: {Reason}", ex.Message);
                // Configuration errors are thrown on the first attempt and never counted toward
                // the breaker.
                throw;
            }
            catch (TimeoutException ex)
            {
                last = ex;
                _log.LogWarning("SmtpMailer: send timed out (attempt {Attempt}/{Max})", attempt, MaxAttempts);
            }
            catch (Exception ex)
            {
                last = ex;
                _log.LogWarning(ex, "SmtpMailer: send failed (attempt {Attempt}/{Max})", attempt, MaxAttempts);
            }

            if (attempt < MaxAttempts)
                await Task.Delay(attempt * 500, ct);
        }

        // One SendAsync call with all three attempts failed counts as one failure. Three such
        // calls in a row open the circuit.
        var failures = Interlocked.Increment(ref _consecutiveFailures);
        if (failures >= BreakerThreshold)
        {
            _circuitOpenedAt = DateTime.UtcNow;
            _log.LogError("SmtpMailer: circuit opened after {N} consecutive failures; mail is suppressed for {Reset}s",
                failures, BreakerResetAfter.TotalSeconds);
        }
        // last is non-null here, because every path that leaves an attempt without returning or
        // throwing assigns it.
        throw last!;
    }

    /// <summary>One send attempt, without retrying; running out of time is reported as a
    /// <see cref="TimeoutException"/>.</summary>
    public async Task SendOnceAsync(MimeMessage message, CancellationToken ct = default)
    {
        if (!IsConfigured) throw new SmtpConfigurationException("Notifications:Smtp:Host is not configured.");
        // Checked against the configured SSL setting before connecting, so a refused configuration
        // never opens a socket.
        if (AuthRefusal(HasCredentials, _enableSsl, _allowInsecureAuth) is { } reason)
            throw new SmtpConfigurationException(reason);

        // Bounds just this attempt, still under the caller's own token — so a host that
        // never answers, from behind a firewall that drops the packet rather than refusing
        // it, doesn't hold a request for the length of the OS's default connect timeout.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(AttemptTimeout);

        try
        {
            using var client = new SmtpClient();
            await client.ConnectAsync(_host, _port, SocketOptionsFor(_enableSsl, _port), timeout.Token);
            if (HasCredentials)
            {
                // Checked again against what the connection actually turned out to be.
                if (AuthRefusal(true, client.IsSecure, _allowInsecureAuth) is { } tooLate)
                    throw new SmtpConfigurationException(tooLate);
                await client.AuthenticateAsync(_username, _password, timeout.Token);
            }
            await client.SendAsync(message, timeout.Token);
            // Disconnect counts toward the timeout. If it times out after the message was sent,
            // the attempt is treated as failed and retried.
            await client.DisconnectAsync(true, timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Our own timeout elapsed, not the caller's cancellation.
            throw new TimeoutException($"SMTP send timed out after {AttemptTimeout.TotalSeconds:0} s");
        }
    }

    private static readonly TimeSpan BreakerResetAfter = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(30);

    private readonly ILogger<SmtpMailer> _log;
    private readonly string _host;
    private readonly int _port;
    private readonly string _username;
    private readonly string _password;
    private readonly bool _enableSsl;
    private readonly bool _allowInsecureAuth;
    private int _consecutiveFailures;
    private DateTime _circuitOpenedAt = DateTime.MinValue;
}

/// <summary>Not a live failure that retrying would help, but one fixable in the configuration.
/// Throwing it rather than logging and returning keeps the two apart wherever success is
/// observed.</summary>
public sealed class SmtpConfigurationException(string message) : InvalidOperationException(message)
{
}
