/*
 * Fixtures for account tests that run the real server as a separate process. AccountServer starts
 * the server on a fresh temporary data directory, with registration by invitation key, a fixed
 * origin for mailed links, and SMTP pointed at an SmtpSink. The sink is created with the fixture,
 * before InitializeAsync runs, so its port is already known when the server settings are built.
 * Browser drives the server over HTTP with cookies, scraping server-rendered forms and posting
 * them back. SmtpSink accepts SMTP on an ephemeral loopback port and queues each message, and
 * tests wait for those messages by recipient.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Cyrerix.Services;
using Cyrerix.Tests.Server;
using MimeKit;

namespace Cyrerix.Tests.Account;

/// <summary>One server for a test class, open to registration by key, mailing to an in-test SMTP sink.</summary>
public sealed class AccountServer : IAsyncLifetime
{
    /// <summary>
    /// Tests that register must post this same value, since the server is started with it.
    /// </summary>
    public const string InvitationKey = "acct-tests-invitation-key-0123";
    /// <summary>The public origin the mailed links are built on (never called).</summary>
    public const string MailBase = "https://cyrerix.example";

    /// <summary>
    /// Each fixture gets its own temporary directory, which is deleted recursively on dispose.
    /// </summary>
    private readonly string _dataDir = Directory.CreateTempSubdirectory("cyrerix-acct-").FullName;
    public SmtpSink Mail { get; } = new();
    public ServerProcess Server { get; private set; } = null!;

    public async Task InitializeAsync() => Server = await ServerProcess.StartAsync(_dataDir, new Dictionary<string, string>
    {
        ["Registration:InvitationKey"] = InvitationKey,
        ["AppBaseUrl"] = MailBase,
        ["Notifications:Smtp:Host"] = "127.0.0.1",
        ["Notifications:Smtp:Port"] = Mail.Port.ToString(),
        ["Notifications:Smtp:EnableSsl"] = "false",
    });

    public async Task DisposeAsync()
    {
        // Server stays null if startup threw, so there is nothing to stop in that case.
        if (Server is not null) await Server.DisposeAsync();
        Mail.Dispose();
        Directory.Delete(_dataDir, recursive: true);
    }
}

/// <summary>A client with cookies that fills and posts the server-rendered forms as the page script would.</summary>
public sealed class Browser(string url) : IDisposable
{
    /// <summary>
    /// Location holds only the path and query, so tests can follow a redirect with GetAsync or
    /// compare it against paths.
    /// </summary>
    public sealed record Page(HttpStatusCode Status, string? Location, string Html)
    {
        public string Text => WebUtility.HtmlDecode(Html);
    }

    /// <summary>
    /// Group 1 is the action and group 2 the form body; Singleline lets the body span lines, and
    /// the lazy match stops at the first closing form tag.
    /// </summary>
    private static readonly Regex FormRx = new("<form[^>]*action=\"([^\"]*)\"[^>]*>(.*?)</form>", RegexOptions.Singleline);
    /// <summary>
    /// Only double-quoted name and value attributes are picked up.
    /// </summary>
    private static readonly Regex AttrRx = new("\\s(name|value)=\"([^\"]*)\"");
    /// <summary>
    /// Redirects are not followed, so each one comes back as a page with its Location set.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { CookieContainer = new(), AllowAutoRedirect = false }) { BaseAddress = new Uri(url) };

    public async Task<Page> GetAsync(string path) => await ReadAsync(await _http.GetAsync(path));

    /// <summary>Posts the form whose action starts with `action`: its own fields, the bot-trap proof and `input` as Input.*.</summary>
    public async Task<Page> PostAsync(Page page, string action, params (string Name, string Value)[] input)
    {
        // Actions are compared after HTML decoding, so an encoded ampersand in the query still
        // matches; First throws if no form fits.
        var form = FormRx.Matches(page.Html).First(f => WebUtility.HtmlDecode(f.Groups[1].Value).StartsWith(action));
        var fields = new Dictionary<string, string>();
        foreach (Match field in Regex.Matches(form.Groups[2].Value, "<input\\b[^>]*>"))
        {
            var attrs = AttrRx.Matches(field.Value).ToDictionary(a => a.Groups[1].Value, a => WebUtility.HtmlDecode(a.Groups[2].Value));
            // An input without a value posts an empty string, and a later input with the same name
            // replaces an earlier one.
            if (attrs.TryGetValue("name", out var name)) fields[name] = attrs.GetValueOrDefault("value", "");
        }
        // Test input overrides scraped fields, e.g. ("Email", x) sets Input.Email.
        foreach (var (name, value) in input) fields["Input." + name] = value;
        // When the form carries a trap token, the client computes the proof the page script would
        // add.
        if (fields.TryGetValue("Input.TrapToken", out var token)) fields["Input.TrapProof"] = BotTrap.ProofFor(token);
        return await ReadAsync(await _http.PostAsync(WebUtility.HtmlDecode(form.Groups[1].Value), new FormUrlEncodedContent(fields)));
    }

    /// <summary>Loads the page at `path` and posts its form.</summary>
    public async Task<Page> SubmitAsync(string path, params (string Name, string Value)[] input)
    {
        var page = await GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, page.Status);
        // The query is dropped to match the form action, e.g. "/Account/Delete?x=1" looks for an
        // action starting with "/Account/Delete".
        return await PostAsync(page, path.Split('?')[0], input);
    }

    /// <summary>
    /// Resolving against the base address turns both absolute and relative Location headers into a
    /// path and query.
    /// </summary>
    private async Task<Page> ReadAsync(HttpResponseMessage r) => new(r.StatusCode,
        r.Headers.Location is { } l ? new Uri(_http.BaseAddress!, l).PathAndQuery : null, await r.Content.ReadAsStringAsync());

    public void Dispose() => _http.Dispose();
}

/// <summary>Just enough of an SMTP server to take the app's mail on a loopback port.</summary>
public sealed class SmtpSink : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, which Port reads once the listener has
    /// started.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Channel<MimeMessage> _mail = Channel.CreateUnbounded<MimeMessage>();

    public SmtpSink()
    {
        _listener.Start();
        // Each connection is served without being awaited, so several clients can talk at once;
        // stopping the listener makes the pending accept throw, which ends the loop.
        _ = Task.Run(async () =>
        {
            while (true) _ = ServeAsync(await _listener.AcceptTcpClientAsync());
        });
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        // Latin1 maps every byte to one character, so 8-bit bodies survive the trip to
        // MimeMessage.Load.
        var reader = new StreamReader(stream, Encoding.Latin1);
        var writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 sink");
        while (await reader.ReadLineAsync() is { } line)
        {
            // Any command other than QUIT or DATA, such as EHLO, MAIL or RCPT, is simply answered
            // 250.
            var verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb == "QUIT") { await writer.WriteLineAsync("221 bye"); return; }
            if (verb != "DATA") { await writer.WriteLineAsync("250 ok"); continue; }
            await writer.WriteLineAsync("354 end with .");
            var data = new StringBuilder();
            // A lone dot ends the data; otherwise one leading dot is removed, undoing the sender's
            // dot-stuffing, so ".." becomes ".".
            while (await reader.ReadLineAsync() is { } l && l != ".")
                data.Append(l.StartsWith('.') ? l[1..] : l).Append("\r\n");
            // The channel is unbounded, so the write does not block.
            _mail.Writer.TryWrite(MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(data.ToString()))));
            await writer.WriteLineAsync("250 queued");
        }
    }

    /// <summary>The next mail to `address`, waiting up to 30 s.</summary>
    public async Task<MimeMessage> NextToAsync(string address)
    {
        // After 30 seconds the token cancels and ReadAsync throws, failing the test instead of
        // letting it hang.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while (true)
        {
            var mail = await _mail.Reader.ReadAsync(cts.Token);
            // Mail to other addresses is read and dropped, so later calls never see it.
            if (mail.To.Mailboxes.Any(m => m.Address == address)) return mail;
        }
    }

    public void Dispose() => _listener.Stop();
}
