using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.ApiKeys;
using Cyrerix.Tests.Server;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MimeKit;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Cyrerix.Tests.Ingest;

/// <summary>
/// One server with every ingest listener on free ports, seeded with one organisation: its owner with an API key, a
/// site with a sensor per transport and a camera, and an alarm panel.
/// </summary>
public sealed class IngestServer : IAsyncLifetime, IDbContextFactory<ApplicationDbContext>
{
    private readonly string _dataDir = Directory.CreateTempSubdirectory("cyrerix-ingest-").FullName;
    public ServerProcess Server { get; private set; } = null!;
    public int SiaPort { get; } = ServerProcess.FreePort();
    public int CidPort { get; } = ServerProcess.FreePort();
    public int SmtpPort { get; } = ServerProcess.FreePort();
    public int MqttPort { get; } = ServerProcess.FreePort();
    public Sensor Http { get; } = new() { Name = "Http probe", Type = SensorType.Temperature, Unit = "°C" };
    public Sensor Mail { get; } = new() { Name = "Mail probe", Type = SensorType.Temperature, Unit = "°C" };
    public Sensor Mqtt { get; } = new() { Name = "Mqtt probe", Type = SensorType.Temperature, Unit = "°C" };
    public Sensor Camera { get; } = new() { Name = "Gate camera", Type = SensorType.Camera };
    public AlarmPanel Panel { get; } = new() { Name = "Office panel", AccountCode = "1234" };
    public Person Ann { get; } = new() { Name = "Ann" };
    public Sensor Button { get; } = new() { Name = "Ann's button", Type = SensorType.PanicButton };
    public Sensor Tracker { get; } = new() { Name = "Ann's phone", Type = SensorType.PulseTracker };
    public string ApiKey { get; private set; } = "";

    /// <summary>
    /// Pooling=False means no connection outlives its context and keeps the file open. The server
    /// process uses the same file, and DisposeAsync deletes the folder.
    /// </summary>
    public ApplicationDbContext CreateDbContext() => new(new DbContextOptionsBuilder<ApplicationDbContext>()
        .UseSqlite($"Data Source={Path.Combine(_dataDir, "cyrerix.db")};Pooling=False").Options);

    public async Task InitializeAsync()
    {
        // The server caches sensors as it starts, so the seed rows go in between this start and
        // the real one below.
        await using (await ServerProcess.StartAsync(_dataDir)) { } // the first start creates the schema
        var owner = new ApplicationUser { UserName = "owner@ingest.test", Email = "owner@ingest.test" };
        var tenant = new Tenant { Name = "Ingest" };
        using (var db = CreateDbContext())
        {
            var site = new Site { Tenant = tenant, Name = "Yard" };
            db.TenantUsers.Add(new TenantUser { Tenant = tenant, User = owner, Role = TenantRole.Owner });
            foreach (var sensor in new[] { Http, Mail, Mqtt, Camera }) { sensor.Site = site; db.Sensors.Add(sensor); }
            // A person's sensors belong to no place.
            Ann.Tenant = tenant;
            foreach (var sensor in new[] { Button, Tracker }) { sensor.Person = Ann; db.Sensors.Add(sensor); }
            // The panel needs the tenant and site ids, which exist only after this first save; the
            // owner's CurrentTenantId is stored by the second save.
            db.SaveChanges();
            (owner.CurrentTenantId, Panel.TenantId, Panel.SiteId) = (tenant.Id, tenant.Id, site.Id);
            db.AlarmPanels.Add(Panel);
            db.SaveChanges();
        }
        // As the API keys page creates one: the owner asks the key service for a read and write key.
        var keys = new ApiKeyService(this, new TenantLocks(), Options.Create(new ApiKeyOptions()), TimeProvider.System,
            NullLogger<ApiKeyService>.Instance);
        // This fixture acts as the key service's context factory. The plaintext key is kept for
        // the Bearer header, with the read and write scopes the provisioning test needs.
        ApiKey = (await keys.CreateAsync(tenant.Id, owner.Id, "ingest tests", [ApiScopes.SitesRead, ApiScopes.SitesWrite], null)).PlaintextKey;

        // RequireHttps is off because the test reaches the server over plain HTTP.
        Server = await ServerProcess.StartAsync(_dataDir, new Dictionary<string, string>
        {
            ["CyrerixTcp:Enabled"] = "true",
            ["CyrerixTcp:SiaPort"] = SiaPort.ToString(),
            ["CyrerixTcp:CidPort"] = CidPort.ToString(),
            ["CyrerixSmtp:Port"] = SmtpPort.ToString(),
            ["CyrerixMqtt:Port"] = MqttPort.ToString(),
            ["ApiKeys:RequireHttps"] = "false",
        });
        // The listeners bind after the host answers; each logs when it listens.
        string[] listening = ["SiaTcpFrontend: listening", "SMTP frontend listening", "MQTT frontend listening"];
        // Waits up to 150 × 100 ms (15 s) for all three log lines.
        for (var i = 0; !listening.All(Server.Log.Contains); i++)
        {
            if (i == 150) throw new TimeoutException("The listeners did not start:\n" + Server.Log);
            await Task.Delay(100);
        }
    }

    public async Task DisposeAsync()
    {
        // Server stays null when InitializeAsync failed before the second start.
        if (Server is not null) await Server.DisposeAsync();
        // Clears pooled handles so the database file can be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dataDir, recursive: true);
    }
}

public sealed class IngestTests(IngestServer f) : IClassFixture<IngestServer>
{
    [Fact]
    public async Task HttpIngestStoresTheReadingAndRefusesAnUnknownToken()
    {
        var posted = await f.Server.Http.PostAsJsonAsync($"/ingest/{f.Http.Token}", new { value = 21.5, unit = "°C" });
        Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
        Assert.Equal(21.5, (await posted.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("value").GetDouble());

        var reading = await Eventually(db => db.SensorReadings.FirstOrDefault(r => r.SensorId == f.Http.Id));
        Assert.Equal((21.5, "°C"), (reading.Value, reading.Unit));
        // The stored reading must also produce a normalized event linked to it.
        await Eventually(db => db.NormalizedEvents.FirstOrDefault(e => e.SensorReadingId == reading.Id && e.SensorId == f.Http.Id));
        // The sensor's own value follows through the write buffer.
        await Eventually(db => db.Sensors.FirstOrDefault(s => s.Id == f.Http.Id && s.CurrentValue == 21.5 && s.Status == SensorStatus.Online));

        // A token that no sensor has gets a 404.
        var unknown = await f.Server.Http.PostAsJsonAsync($"/ingest/{Guid.NewGuid()}", new { value = 21.5 });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);

        // A raw body from a person's button is the button's event; from her tracker, which the
        // server reads from the database rather than its start-up cache, it is her own. Both stay
        // in her organisation.
        foreach (var sensor in new[] { f.Button, f.Tracker })
            Assert.Equal(HttpStatusCode.OK, (await f.Server.Http.PostAsync($"/ingest/{sensor.Token}/raw", new StringContent("help"))).StatusCode);
        await Eventually(db => db.NormalizedEvents.FirstOrDefault(e => e.SensorId == f.Button.Id && e.TenantId == f.Ann.TenantId));
        // The tracker's event belongs to the person and has no sensor id.
        await Eventually(db => db.NormalizedEvents.FirstOrDefault(e => e.PersonId == f.Ann.Id && e.SensorId == null && e.TenantId == f.Ann.TenantId));
    }

    [Fact]
    public async Task ProvisioningApiEnsuresAndListsSitesForAKeyOnly()
    {
        // Without an API key the answer is 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await f.Server.Http.GetAsync("/api/v1/sites")).StatusCode);

        var body = new { name = "Depot", sensors = new[] { new { name = "Freezer", type = (int)SensorType.FreezerTemperature } } };
        var created = await Api(HttpMethod.Post, "/api/v1/sites/ensure", body);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var site = (await created.Content.ReadFromJsonAsync<EnsureSiteResponse>(JsonSerializerOptions.Web))!;
        Assert.Equal(["Freezer"], site.Sensors.Select(s => s.Name));
        // Ensuring again finds what exists and creates nothing.
        var again = await Api(HttpMethod.Post, "/api/v1/sites/ensure", body);
        // The repeat answers 200 rather than 201 and returns the same token.
        Assert.Equal(HttpStatusCode.OK, again.StatusCode);
        Assert.Equal(site.Sensors[0].Token, (await again.Content.ReadFromJsonAsync<EnsureSiteResponse>(JsonSerializerOptions.Web))!.Sensors[0].Token);

        var list = (await (await Api(HttpMethod.Get, "/api/v1/sites")).Content.ReadFromJsonAsync<ApiSiteList>(JsonSerializerOptions.Web))!;
        // Yard counts its four seeded sensors; Ann's button and tracker have no site and are left
        // out. Order sorts the tuples, so the listing order does not matter.
        Assert.Equal(new[] { ("Depot", 1), ("Yard", 4) }, list.Sites.Select(s => (s.Name, s.SensorCount)).Order());
        // The token handed out takes readings at once.
        Assert.Equal(HttpStatusCode.OK, (await f.Server.Http.PostAsJsonAsync($"/ingest/{site.Sensors[0].Token}", new { value = -18 })).StatusCode);
    }

    [Fact]
    public async Task AlarmPanelFramesOverTcpAreAcknowledgedAndStored()
    {
        using (var sia = new TcpClient())
        {
            await sia.ConnectAsync(IPAddress.Loopback, f.SiaPort);
            var stream = sia.GetStream();
            // ri1 gives partition 1, and BA012 gives code BA on zone 12, as asserted below.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(Dc09("\"SIA-DCS\"0001L0#1234[#1234|Nri1/BA012]")));
            // The ACK echoes sequence 0001 and the account, with an empty body.
            Assert.Equal("\"ACK\"0001L0#1234[]", Dc09Message(await ReadUntilAsync(stream, '\r')));
            // One changed character after the CRC was taken: refused with a NAK.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(Dc09("\"SIA-DCS\"0002L0#1234[#1234|Nri1/BA012]").Replace("BA012", "BA013")));
            // The NAK carries sequence 0000, not the refused 0002.
            Assert.StartsWith("\"NAK\"0000", Dc09Message(await ReadUntilAsync(stream, '\r')));
        }
        var sia1 = await Eventually(db => db.NormalizedEvents.FirstOrDefault(e => e.PanelId == f.Panel.Id && e.Protocol == "SIA/DC09"));
        Assert.Equal(("BA", 12, 1, "BurglaryAlarm", EventNature.Alarm, f.Panel.TenantId),
            (sia1.SiaCode, sia1.ZoneNumber, sia1.Partition, sia1.EventType, sia1.Nature, sia1.TenantId));

        using (var cid = new TcpClient())
        {
            await cid.ConnectAsync(IPAddress.Loopback, f.CidPort);
            var stream = cid.GetStream();
            // ACCT MT QXYZ GG CCC S: the checksum digit 8 brings the digit sum, a 0 counting 10, to 60, a multiple of 15.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("1234 18 1131 01 015 8\r\n"));
            // 0x06 and 0x15 are the ASCII ACK and NAK.
            Assert.Equal(0x06, await ReadByteAsync(stream));
            // Checksum 9 makes the digit sum 61, which is not a multiple of 15.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("1234 18 1131 01 015 9\r\n"));
            Assert.Equal(0x15, await ReadByteAsync(stream));
        }
        var cid1 = await Eventually(db => db.NormalizedEvents.FirstOrDefault(e => e.PanelId == f.Panel.Id && e.Protocol == "ContactID/TCP"));
        // 1131 splits into qualifier 1, shown as E, and code 131; 01 is the partition and 015 the
        // zone.
        Assert.Equal((131, "E", 15, 1, EventNature.Alarm), (cid1.ContactIdCode, cid1.AlarmQualifier, cid1.ZoneNumber, cid1.Partition, cid1.Nature));
        // The refused second frame must not have been stored.
        using (var db = f.CreateDbContext())
            Assert.Equal(1, db.NormalizedEvents.Count(e => e.PanelId == f.Panel.Id && e.Protocol == "ContactID/TCP"));
    }

    [Fact]
    public async Task MailToASensorTokenBecomesAReadingOrASnapshot()
    {
        using var png = new MemoryStream();
        // A real PNG, not arbitrary bytes, which must end up as the camera's snapshot.
        using (var image = new Image<Rgba32>(32, 24)) image.SaveAsPng(png);
        var withImage = new BodyBuilder { TextBody = "Motion at the gate" };
        withImage.Attachments.Add("gate.png", png.ToArray(), new MimeKit.ContentType("image", "png"));

        using var smtp = new SmtpClient();
        await smtp.ConnectAsync("127.0.0.1", f.SmtpPort, SecureSocketOptions.None);
        await smtp.SendAsync(Mail(f.Mail.Token, new TextPart("plain") { Text = "18.75" }));
        // JSON keeps its unit and event code, as over HTTP and MQTT.
        await smtp.SendAsync(Mail(f.Mail.Token, new TextPart("plain") { Text = "{\"value\":-30,\"unit\":\"F\",\"eventCode\":\"LowTemp\"}" }));
        await smtp.SendAsync(Mail(f.Camera.Token, withImage.ToMessageBody()));
        // An unknown token is refused at the recipient stage, so SendAsync throws before any
        // message data is sent.
        var refused = await Assert.ThrowsAsync<SmtpCommandException>(() => smtp.SendAsync(Mail(Guid.NewGuid(), new TextPart("plain") { Text = "1" })));
        Assert.Equal(SmtpErrorCode.RecipientNotAccepted, refused.ErrorCode);
        await smtp.DisconnectAsync(true);

        await Eventually(db => db.SensorReadings.FirstOrDefault(r => r.SensorId == f.Mail.Id && r.Value == 18.75));
        var json = await Eventually(db => db.SensorReadings.FirstOrDefault(r => r.SensorId == f.Mail.Id && r.Value == -30));
        Assert.Equal("F", json.Unit);
        await Eventually(db => db.NormalizedEvents.FirstOrDefault(e => e.SensorReadingId == json.Id && e.EventType == "LowTemp"));
        await Eventually(db => db.NormalizedEvents.FirstOrDefault(e => e.SensorId == f.Camera.Id && e.CameraImageId != null && e.Protocol == "SMTP"));
    }

    [Fact]
    public async Task MqttPublishUnderASensorTokenBecomesAReading()
    {
        var factory = new MqttClientFactory();
        using var client = factory.CreateMqttClient();
        // The sensor token is the MQTT user name (see MqttOptions); the topic plays no part.
        Assert.Equal(MqttClientConnectResultCode.Success, (await client.ConnectAsync(MqttOptions(f.Mqtt.Token))).ResultCode);
        var published = await client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic("yard/probe").WithPayload("7.25")
            .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce).Build());
        Assert.True(published.IsSuccess, published.ReasonCode.ToString());
        await client.DisconnectAsync();
        Assert.Equal(7.25, (await Eventually(db => db.SensorReadings.FirstOrDefault(r => r.SensorId == f.Mqtt.Id))).Value);

        using var stranger = factory.CreateMqttClient();
        // An unknown token is refused at connect.
        Assert.Equal(MqttClientConnectResultCode.BadUserNameOrPassword, (await stranger.ConnectAsync(MqttOptions(Guid.NewGuid()))).ResultCode);
    }

    /// <summary>
    /// The client id takes the first eight hex digits of the token, and the password stays empty.
    /// </summary>
    private MqttClientOptions MqttOptions(Guid token) => new MqttClientOptionsBuilder()
        .WithTcpServer("127.0.0.1", f.MqttPort).WithProtocolVersion(MqttProtocolVersion.V500)
        .WithClientId("probe-" + token.ToString("N")[..8]).WithCredentials(token.ToString(), "").Build();

    private static MimeMessage Mail(Guid token, MimeEntity body) =>
        new([MailboxAddress.Parse("probe@devices.test")], [MailboxAddress.Parse($"{token}@ingest.test")], "reading", body);

    private Task<HttpResponseMessage> Api(HttpMethod method, string path, object? body = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new("Bearer", f.ApiKey);
        return f.Server.Http.SendAsync(request);
    }

    /// <summary>
    /// A DC-09 frame as the standard lays it out: LF, the CRC (CRC-16, polynomial 0x8005 reflected, start 0) as four
    /// hex digits and the length as 0LLL, both over the message from its first quote, then CR.
    /// </summary>
    private static string Dc09(string message)
    {
        var crc = 0;
        foreach (var c in message)
        {
            crc ^= c;
            for (var i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
        }
        // For example, "ACK"0001L0#1234[] with its quotes is 18 characters, written as 0012.
        return $"\n{crc:X4}0{message.Length:X3}{message}\r";
    }

    /// <summary>The message of a received DC-09 frame, once its CRC and length are found right.</summary>
    private static string Dc09Message(string frame)
    {
        // LF, four CRC digits, four length digits and CR make 10 characters, so a longer frame
        // holds a message.
        Assert.True(frame.Length > 10, $"No DC-09 frame: '{frame}'");
        // Skips the nine header characters and drops the trailing CR.
        var message = frame[9..^1];
        // Rebuilding the frame checks the CRC and the length in one comparison.
        Assert.Equal(Dc09(message), frame);
        return message;
    }

    private static async Task<string> ReadUntilAsync(NetworkStream stream, char end)
    {
        var text = new StringBuilder();
        var one = new byte[1];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Reads one byte at a time so nothing past the terminator is consumed before the next
        // exchange. It ends on the terminator or a closed stream, and throws once 10 s pass.
        while (await stream.ReadAsync(one, timeout.Token) == 1 && text.Append((char)one[0])[^1] != end) { }
        return text.ToString();
    }

    private static async Task<int> ReadByteAsync(NetworkStream stream)
    {
        var one = new byte[1];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Returns -1 on a closed connection, which fails the caller's equality check.
        return await stream.ReadAsync(one, timeout.Token) == 1 ? one[0] : -1;
    }

    /// <summary>Polls the server's database until the query finds something (the write buffer flushes once a second).</summary>
    private async Task<T> Eventually<T>(Func<ApplicationDbContext, T?> query) where T : class
    {
        for (var i = 0; ; i++)
        {
            // A fresh context per attempt, so no tracked entities from an earlier query are
            // reused.
            using (var db = f.CreateDbContext())
                if (query(db) is { } found) return found;
            // Gives up after 150 × 100 ms (15 s). The log tail is capped at 6000 characters, or
            // the whole log if it is shorter.
            if (i == 150) Assert.Fail("Not stored within 15 s. Server log:\n" + f.Server.Log[^Math.Min(f.Server.Log.Length, 6000)..]);
            await Task.Delay(100);
        }
    }
}
