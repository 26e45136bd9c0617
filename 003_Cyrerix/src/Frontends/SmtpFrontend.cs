using System.Buffers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MimeKit;
using Cyrerix.Services;
using SmtpServer;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Storage;

namespace Cyrerix.Frontends;

/// <summary>
/// Embedded SMTP listener (default port <b>25</b>, configurable via CyrerixSmtp:Port).
/// Devices send mail to &lt;token GUID&gt;@any-host; the body is handed to the payload parser
/// like an HTTP ingest body: plain text, Base64-encoded bodies, or multipart messages with an
/// image part. STARTTLS is offered (or required) when a TLS certificate is configured.
/// </summary>
public sealed class SmtpFrontend : BackgroundService
{
    public const string ListenerName = "smtp";
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<SmtpFrontend> _log;
    private readonly ListenerStatus _status;
    private readonly int _port;
    private readonly int _maxMessageBytes;
    private readonly IngestRateLimiter _limiter;
    private readonly IHostEnvironment _env;
    private readonly ListenerTlsSettings _tls;
    private readonly bool _tlsRequired;

    public SmtpFrontend(
        IServiceScopeFactory scopes,
        ILogger<SmtpFrontend> log,
        ListenerStatus status,
        IConfiguration config,
        IngestRateLimiter limiter,
        IHostEnvironment env)
    {
        _scopes = scopes;
        _log = log;
        _status = status;
        _limiter = limiter;
        _env = env;
        _port = config.GetValue("CyrerixSmtp:Port", 25);
        _maxMessageBytes = config.GetValue("CyrerixSmtp:MaxMessageBytes", 10 * 1024 * 1024);
        _tls = ListenerTlsSettings.From(config, "CyrerixSmtp:Tls");
        // Requiring TLS only takes effect when TLS is enabled. Without a certificate, STARTTLS
        // cannot be offered, so the requirement would lock out every client.
        _tlsRequired = _tls.Enabled && config.GetValue("CyrerixSmtp:Tls:Required", false);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Yield so that host startup is not blocked by the synchronous part of certificate loading
        // and server setup.
        await Task.Yield();
        _status.Set(ListenerName, ListenerStatus.State.Starting);

        X509Certificate2? certificate = null;
        if (_tls.Enabled)
        {
            // A certificate that fails to load marks only this listener as Failed. It does not
            // crash the host, and SMTP never starts in plaintext as a fallback.
            try { certificate = _tls.Load(ListenerTlsSettings.BaseDir(_env)); }
            catch (Exception ex) when (ex is InvalidOperationException or System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
            {
                _log.LogCritical(ex, "SMTP frontend: the TLS certificate (CyrerixSmtp:Tls) could not be loaded; SMTP is unavailable");
                _status.Set(ListenerName, ListenerStatus.State.Failed, "TLS certificate: " + ex.Message);
                return;
            }
        }

        try
        {
            var optionsBuilder = new SmtpServerOptionsBuilder()
                .ServerName("cyrerix")
                .MaxMessageSize(_maxMessageBytes, MaxMessageSizeHandling.Strict)
                .CommandWaitTimeout(TimeSpan.FromSeconds(60))
                .MaxRetryCount(3);
            optionsBuilder = certificate is null
                ? optionsBuilder.Port(_port)
                : optionsBuilder.Endpoint(endpoint => endpoint
                    .Port(_port, false)
                    .Certificate(certificate)
                    .SupportedSslProtocols(SslProtocols.Tls12 | SslProtocols.Tls13));
            var options = optionsBuilder.Build();

            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(new Store(_scopes, _log, _limiter));
            services.Add(new Filter(_scopes, _log, _limiter, _tlsRequired));

            var server = new SmtpServer.SmtpServer(options, services);
            var run = server.StartAsync(ct);

            // StartAsync returns once the listener is bound; a bind failure (port in use, missing
            // privileges) surfaces as a faulted task either synchronously or after the first
            // awaited step, so give it a short grace period to fail before declaring success.
            var outcome = await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(2), ct));
            if (outcome == run && run.IsFaulted)
            {
                var ex = run.Exception?.GetBaseException();
                _log.LogCritical(ex, "SMTP frontend could not start on port {Port}; SMTP ingest is unavailable (on Linux port 25 needs CAP_NET_BIND_SERVICE — see deploy/cyrerix.service)", _port);
                _status.Set(ListenerName, ListenerStatus.State.Failed, $"port {_port}: {ex?.Message}");
                return;
            }
            _status.Set(ListenerName, ListenerStatus.State.Running,
                $"port {_port}{(certificate is null ? "" : _tlsRequired ? ", STARTTLS required" : ", STARTTLS offered")}");
            _log.LogInformation("SMTP frontend listening on port {Port} (max message {Max} bytes, STARTTLS {Tls})",
                _port, _maxMessageBytes, certificate is null ? "off" : _tlsRequired ? "required" : "offered");

            try
            {
                await run;
            }
            catch (OperationCanceledException)
            {
                // Host stopping — fall through to the clean shutdown below.
            }
            catch (Exception ex)
            {
                _log.LogCritical(ex, "SMTP frontend stopped unexpectedly");
                _status.Set(ListenerName, ListenerStatus.State.Failed, ex.Message);
                return;
            }

            // This is reached only on a normal completion or on cancellation. Fault paths return
            // early and keep the Failed status.
            server.Shutdown();
            _status.Set(ListenerName, ListenerStatus.State.Stopped);
            _log.LogInformation("SMTP frontend stopped");
        }
        finally
        {
            // The certificate is disposed only after the server has stopped using it, so disposal
            // must stay in this outer finally.
            certificate?.Dispose();
        }
    }
}

/// <summary>
/// Checks whether a token belongs to a known sensor or person. The in-memory tenant map of
/// the <see cref="IngestRateLimiter"/> is consulted first; the database lookup is the
/// fallback when the map has no entry for this token.
/// </summary>
internal static class TokenResolver
{
    public static async Task<bool> ExistsAsync(Guid token, IngestRateLimiter tenants, IServiceScopeFactory scopes)
    {
        // The in-memory tenant map answers most lookups. A scope and database queries are created
        // only when the token is missing from it.
        if (tenants.TenantOf(token) is not null) return true;
        using var scope = scopes.CreateScope();
        var data = scope.ServiceProvider.GetRequiredService<SensorDataService>();
        return await data.GetSensorByTokenAsync(token) is not null
            || await data.GetPersonByTokenAsync(token) is not null;
    }
}

/// <summary>
/// Enforces STARTTLS when it is required and refuses recipients whose local part is a GUID
/// that belongs to no known sensor or person.
/// </summary>
internal sealed class Filter(IServiceScopeFactory scopes, ILogger log, IngestRateLimiter tenants, bool tlsRequired) : IMailboxFilter
{
    public Task<bool> CanAcceptFromAsync(ISessionContext context, IMailbox from, int size, CancellationToken ct)
    {
        // When TLS is required, the check runs at MAIL FROM, so a plaintext session is refused
        // before any recipient or data is sent.
        if (tlsRequired && !context.Pipe.IsSecure)
            throw new SmtpServer.Protocol.SmtpResponseException(new SmtpServer.Protocol.SmtpResponse(SmtpServer.Protocol.SmtpReplyCode.AuthenticationRequired, "Must issue a STARTTLS command first"));
        return Task.FromResult(true);
    }

    public async Task<bool> CanDeliverToAsync(ISessionContext context, IMailbox to, IMailbox from, CancellationToken ct)
    {
        // A non-GUID recipient is accepted here and silently dropped later in SaveAsync. Only
        // GUIDs that match no known sensor or person are refused at RCPT TO.
        if (!Guid.TryParse(to.User, out var token)) return true;

        // A GUID recipient that is no known sensor/person token is refused at RCPT TO, so the
        // client reports a real error instead of completing a delivery that would be dropped.
        if (await TokenResolver.ExistsAsync(token, tenants, scopes)) return true;
        log.LogDebug("SMTP: recipient {Token} is no sensor's or person's token, refused", LogRedaction.Redact(to.User));
        return false;
    }
}

internal sealed class Store(IServiceScopeFactory scopes, ILogger log, IngestRateLimiter tenants) : IMessageStore
{
    /// <summary>
    /// The To: localpart is the token GUID; the body is handed to the payload parser.
    /// Errors while ingesting the parsed payload are logged and answered with a temporary
    /// failure instead of escaping from the store.
    /// </summary>
    public async Task<SmtpServer.Protocol.SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken ct)
    {
        var from = transaction.From.User + "@" + transaction.From.Host;
        var to = transaction.To.Count > 0 ? transaction.To[0].User + "@" + transaction.To[0].Host : "";
        // Only the first recipient is used as the token. Any additional RCPT TO addresses are
        // ignored.
        var toLocalPart = transaction.To.Count > 0 ? transaction.To[0].User : "";

        // toLocalPart is the token GUID; treat anything else as a routing mistake
        if (!Guid.TryParse(toLocalPart, out var token))
        {
            log.LogDebug("SMTP: To local-part is not a valid token GUID ({Length} characters), dropping", toLocalPart.Length);
            // Answering Ok for a non-GUID recipient stops the sender from retrying a mail that can
            // never be routed.
            return SmtpServer.Protocol.SmtpResponse.Ok;
        }

        // resolve BEFORE touching the body so unknown tokens don't allocate parse buffers and
        // image byte-arrays, and so the rate limiter only counts persisting events.
        if (!await TokenResolver.ExistsAsync(token, tenants, scopes))
        {
            log.LogWarning("SMTP: unknown token {Token} from '{From}'", LogRedaction.Redact(toLocalPart), from);
            // The token is checked again because the set of known tokens can change between RCPT
            // TO and the end of DATA.
            return SmtpServer.Protocol.SmtpResponse.MailboxUnavailable;
        }
        // Per-tenant ingest rate limit.
        if (!tenants.TryAcquire(token, out var rlTenantId))
        {
            if (rlTenantId is { } tenantId && tenants.ShouldLog(tenantId))
                log.LogWarning("SMTP: ingest rate limit of tenant {TenantId} ({Limit}/s) reached — mail from '{From}' deferred",
                    tenantId, tenants.PerSecond, from);
            // 450 (Unavailable, mailbox busy) is a temporary reply, so well-behaved senders queue the mail and retry
            // instead of losing it.
            return new SmtpServer.Protocol.SmtpResponse(SmtpServer.Protocol.SmtpReplyCode.Unavailable, "Rate limit exceeded, try again later");
        }

        var (bodyBytes, contentType) = ExtractBodyAndContentType(buffer);
        var parsed = PayloadParser.Parse(bodyBytes, contentType);

        var remote = context.Properties.TryGetValue("EndpointListener:RemoteEndPoint", out var ep)
            ? IngestSource.IpOf(ep as System.Net.EndPoint) : "";
        var source = new IngestSource("SMTP", remote, to, "", parsed.RawBody, from);

        using var scope = scopes.CreateScope();
        var ingestion = scope.ServiceProvider.GetRequiredService<EventIngestionService>();

        try
        {
            switch (parsed.Kind)
            {
                case ParsedPayloadKind.SensorReading:
                    // The parser is relied on to always set Value for the SensorReading kind. The
                    // null-forgiving access would throw otherwise, and that would be answered as a
                    // temporary failure below.
                    await HandleSensorAsync(token, parsed.Value!.Value, parsed.ImageBytes, parsed.EventCode, parsed.Unit, source, ingestion, from);
                    break;
                case ParsedPayloadKind.PersonEvent:
                    await HandlePersonAsync(token, parsed.EventType, parsed.Latitude, parsed.Longitude, parsed.DeviceInfo, parsed.ImageBytes, source, ingestion, from);
                    break;
                case ParsedPayloadKind.CameraImage:
                    await HandleImageAsync(token, parsed.ImageBytes, source, ingestion, from);
                    break;
                default:
                    await HandleRawAsync(token, parsed.RawBody, source, ingestion, from);
                    break;
            }
        }
        catch (Exception ex)
        {
            log.LogError(ex, "SMTP: unhandled error processing mail from {From}", from);
            // Processing errors get a temporary failure code, so the sender retries. The rate
            // limit slot has already been consumed by then.
            return new SmtpServer.Protocol.SmtpResponse(SmtpServer.Protocol.SmtpReplyCode.Aborted,
                "Temporary processing failure, try again later");
        }
        return SmtpServer.Protocol.SmtpResponse.Ok;
    }

    /// <summary>
    /// Extracts the HTTP-equivalent body from a (possibly Base64-encoded) SMTP DATA
    /// section: for multipart messages the first image part and its Content-Type from the
    /// MIME part header are used; Base64 bodies outside multipart are decoded according to
    /// the <b>message</b> header Content-Transfer-Encoding.
    /// </summary>
    internal static (byte[] body, string contentType) ExtractBodyAndContentType(ReadOnlySequence<byte> buffer)
    {
        byte[] all = buffer.ToArray();

        // Find headers/body split: \r\n\r\n (standard) or \n\n (tolerant)
        int headersEnd = -1;
        int splitWidth = 0;
        // The first blank line separates the message headers from the body. CRLF CRLF is searched
        // for first, and bare LF LF is accepted only when no CRLF pair exists. Bodies shorter than
        // four bytes skip this loop entirely.
        for (int i = 0; i <= all.Length - 4; i++)
        {
            if (all[i] == 13 && all[i + 1] == 10 && all[i + 2] == 13 && all[i + 3] == 10)
            {
                headersEnd = i;
                splitWidth = 4;
                break;
            }
        }
        if (headersEnd < 0)
        {
            for (int i = 0; i <= all.Length - 2; i++)
            {
                if (all[i] == 10 && all[i + 1] == 10)
                {
                    headersEnd = i;
                    splitWidth = 2;
                    break;
                }
            }
        }
        // A message with no blank line has no detectable header block, so the whole DATA section
        // is treated as the body with no content type.
        if (headersEnd < 0)
            return (all, "");

        string fullHeaders = Encoding.UTF8.GetString(all, 0, headersEnd);
        var body = new ArraySegment<byte>(all, headersEnd + splitWidth, all.Length - headersEnd - splitWidth);

        // Parse headers
        var headers = ParseMimeHeaders(fullHeaders);
        var contentTypeHeader = headers.GetValueOrDefault("content-type", "");
        // Only the media type before the first ';' is compared. The full header, including
        // parameters, is still handed to the parser.
        var mainMediaType = contentTypeHeader.Split(';')[0].Trim().ToLowerInvariant();
        var cte = headers.GetValueOrDefault("content-transfer-encoding", "").Trim().ToLowerInvariant();

        // Multipart: use the first image part; without one the body is passed on as text/plain.
        if (mainMediaType.StartsWith("multipart/"))
        {
            var boundary = GetBoundary(contentTypeHeader);
            if (boundary is not null)
            {
                var bodyText = Encoding.UTF8.GetString(body);
                var imagePart = ScanPartsForImage(bodyText, boundary);
                if (imagePart is { } found) return found;
            }
            // A multipart message with no boundary, or with no usable image part, is passed on
            // whole as text/plain. This includes its MIME part headers.
            return (body.ToArray(), "text/plain");
        }

        // Single-part image or generic byte content: Base64 bodies are decoded.
        if (mainMediaType.StartsWith("image/") || mainMediaType == "application/octet-stream")
        {
            if (cte == "base64")
            {
                var decoded = TryBase64(Encoding.UTF8.GetString(body));
                // When the body is not valid Base64, the raw bytes are kept instead of rejecting
                // the mail.
                if (decoded is not null) return (decoded, contentTypeHeader);
            }
            return (body.ToArray(), contentTypeHeader);
        }

        // Any other single-part body: decode it when it is declared as Base64
        if (cte == "base64")
        {
            var baseDecoded = TryBase64(Encoding.UTF8.GetString(body));
            if (baseDecoded is not null)
                return (baseDecoded, contentTypeHeader);
        }

        return (body.ToArray(), contentTypeHeader);
    }

    /// <summary>
    /// Finds the first MIME part that carries an image/* Content-Type. Takes the part
    /// Content-Type from the MIME part header and decodes Base64 according to the part
    /// Content-Transfer-Encoding header.
    /// </summary>
    private static (byte[] imageBytes, string contentType)? ScanPartsForImage(string body, string boundary)
    {
        var sep = "--" + boundary;

        // Iterate over MIME parts: section between two boundaries
        var bodySpan = body.AsSpan();
        while (true)
        {
            // The text before the first separator is the preamble, which ImagePart rejects. The
            // text after the last separator is checked once more before the loop ends.
            int start = bodySpan.IndexOf(sep, StringComparison.Ordinal);
            var part = start >= 0 ? bodySpan[..start] : bodySpan;

            var parsed = ImagePart(part);
            if (parsed.HasValue) return parsed.Value;

            if (start < 0) break;
            // Skip past the separator itself, so the next IndexOf finds the following boundary
            // instead of this one again.
            bodySpan = bodySpan[(start + sep.Length)..];
        }
        return null;
    }

    private static (byte[] imageBytes, string contentType)? ImagePart(ReadOnlySpan<char> part)
    {
        // A part whose trimmed text starts with "--" is what remains after the closing
        // "--boundary--" marker, and an empty part is the preamble before the first boundary.
        // Neither one can hold an image.
        var trimmed = part.TrimStart("\r\n");
        if (trimmed.StartsWith("--".AsSpan()) || trimmed.Length == 0) return null;

        // separate part headers from part body
        int sep = part.IndexOf("\r\n\r\n", StringComparison.Ordinal); int sepLen = 4;
        if (sep < 0) { sep = part.IndexOf("\n\n", StringComparison.Ordinal); sepLen = 2; }
        if (sep < 0) return null;

        var headers = ParseMimeHeaders(part[..sep].ToString());
        var contentType = headers.GetValueOrDefault("content-type", "");
        var mediaType = contentType.Split(';')[0].Trim().ToLowerInvariant();
        var cte = headers.GetValueOrDefault("content-transfer-encoding", "").Trim().ToLowerInvariant();

        // Only image parts are taken.
        if (!mediaType.StartsWith("image/")) return null;

        // Trailing CR, LF and '-' characters are stripped so that the line break before the next
        // boundary and any leftover "--" do not end up in the image bytes or break Base64
        // decoding.
        var partBody = part[(sep + sepLen)..].TrimEnd("\r\n-");
        byte[]? imageBytes;
        if (cte == "base64")
            imageBytes = TryBase64(partBody);
        else
            { imageBytes = new byte[Encoding.UTF8.GetByteCount(partBody)]; Encoding.UTF8.GetBytes(partBody, imageBytes); }

        // An empty or undecodable image part yields null, so the scan moves on to later parts
        // instead of returning zero bytes.
        return imageBytes is { Length: > 0 } ? (imageBytes, contentType) : null;
    }

    /// <summary>
    /// Minimal header parser (RFC 2822): unfolds continuation lines, first occurrence wins.
    /// </summary>
    private static Dictionary<string, string> ParseMimeHeaders(string headerText)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string name = "";
        var value = new StringBuilder();
        void Commit()
        {
            // The first occurrence of a header wins, so a duplicated Content-Type or
            // Content-Transfer-Encoding cannot override the first one.
            if (name.Length > 0 && !result.ContainsKey(name))
                result[name] = value.ToString().Trim();
        }
        foreach (var rawLine in headerText.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            // A line starting with a space or tab continues the previous header. It is joined with
            // a single space, as header unfolding requires.
            if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
            {
                value.Append(' ').Append(line.Trim()); // folded continuation
                continue;
            }
            Commit();
            int colon = line.IndexOf(':');
            // A line without a colon ends the current header, so any continuation lines that
            // follow are discarded rather than appended to the previous header.
            if (colon < 0) { name = ""; value.Clear(); continue; }
            name = line[..colon].Trim();
            value.Clear().Append(line[(colon + 1)..]);
        }
        Commit();
        return result;
    }

    private static string? GetBoundary(string contentType)
    {
        foreach (var piece in contentType.Split(';'))
        {
            var t = piece.Trim();
            if (t.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
                return t[9..].Trim().Trim('"');
        }
        return null;
    }

    /// <summary>
    /// Decodes a Base64 text block; returns null when the text is not valid Base64.
    /// </summary>
    private static byte[]? TryBase64(ReadOnlySpan<char> text)
    {
        text = text.Trim();
        // Size the buffer for the worst case, three bytes per four characters, plus three spare
        // bytes so a length that is not a multiple of four still fits. For example, 10 characters
        // give 10 / 4 * 3 + 3 = 9 bytes. TryFromBase64Chars fails when the destination is too
        // small, so shrinking this would turn valid input into null.
        byte[] resultBytes = new byte[text.Length / 4 * 3 + 3];
        if (!Convert.TryFromBase64Chars(text, resultBytes, out var bytesWritten)) return null;
        // Trim the array to the bytes actually decoded, because padding and whitespace make the
        // upper bound larger than the real payload.
        if (bytesWritten != resultBytes.Length)
            Array.Resize(ref resultBytes, bytesWritten);
        return resultBytes;
    }

    private async Task HandleSensorAsync(
        Guid token, double value, byte[]? imageBytes, string? eventCode, string? unit, IngestSource source,
        EventIngestionService ingestion, string from)
    {
        var result = await ingestion.IngestSensorAsync(token, value, source, imageBytes, eventCode, unit);

        if (result is null)
            log.LogWarning("SMTP/sensor: unknown token from '{From}'", from);
        else if (!result.Success)
            log.LogWarning("SMTP/sensor: rejected ({Error}) for '{From}'", result.Error, from);
        else
            log.LogDebug("SMTP/sensor: value={Value} stored for sensor {Id}", value, result.SensorId);
    }

    private async Task HandlePersonAsync(
        Guid token, string? eventType, double? lat, double? lng, string? deviceInfo, byte[]? imageBytes,
        IngestSource source, EventIngestionService ingestion, string from)
    {
        var result = await ingestion.IngestPersonAsync(token, eventType, lat, lng, deviceInfo, source, imageBytes);

        if (result is null)
            log.LogWarning("SMTP/person: unknown token from '{From}'", from);
        else if (!result.Success)
            log.LogWarning("SMTP/person: rejected ({Error}) for '{From}'", result.Error, from);
        else
            log.LogDebug("SMTP/person: {EventType} stored for person {Id}", eventType, result.PersonId);
    }

    private async Task HandleImageAsync(Guid token, byte[]? imageBytes, IngestSource source, EventIngestionService ingestion, string from)
    {
        var result = await ingestion.IngestImageAsync(token, imageBytes, source);

        if (result is null)
            log.LogWarning("SMTP/image: unknown token from {From}", from);
        else if (!result.Success)
            log.LogWarning("SMTP/image: rejected ({Error}) for {From}", result.Error, from);
        else
            log.LogDebug("SMTP/image: {W}x{H} stored for sensor {Id}", result.Width, result.Height, result.SensorId);
    }

    private async Task HandleRawAsync(Guid token, string? body, IngestSource source, EventIngestionService ingestion, string from)
    {
        var accepted = await ingestion.IngestRawAsync(token, body, source);
        if (!accepted)
            log.LogWarning("SMTP/raw: token not matched to any sensor or person from '{From}'", from);
        else
            log.LogDebug("SMTP/raw: body stored as UnknownEvent from '{From}'", from);
    }
}
