using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using Cyrerix.Data;
using Cyrerix.Edge;
using Cyrerix.Frontends;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Tests.Account;
using Cyrerix.Tests.Data;
using Cyrerix.Tests.Server;
using Microsoft.EntityFrameworkCore;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Cyrerix.Tests.Cameras;

/// <summary>
/// One server on a data directory with the stand-in detection model in <c>models</c>, a signed-up owner,
/// and on a place a Live Camera and a legacy camera set up with the settings page's own service calls.
/// </summary>
public sealed class CameraServer : IAsyncLifetime
{
    public const string RtspUrl = "rtsp://127.0.0.1:8554/gate";
    private readonly DataServiceHost _host = new();
    public ServerProcess Server { get; private set; } = null!;
    public Browser Owner { get; private set; } = null!;
    public Sensor Camera { get; private set; } = null!;
    public Sensor Legacy { get; private set; } = null!;
    /// <summary>A second Live Camera, whose edge records clips.</summary>
    public Sensor Dock { get; private set; } = null!;
    public string DockSecret { get; private set; } = "";
    public string Secret { get; private set; } = "";
    public string LegacySecret { get; private set; } = "";

    public string DataDir
    {
        get
        {
            using var db = _host.Db();
            return Path.GetDirectoryName(db.Database.GetDbConnection().DataSource)!;
        }
    }

    public async Task InitializeAsync()
    {
        var settings = new Dictionary<string, string> { ["Registration:InvitationKey"] = AccountServer.InvitationKey };
        var models = Directory.CreateDirectory(Path.Combine(DataDir, "models")).FullName;
        foreach (var file in new[] { "stub-detector.onnx", "stub-detector.json" })
            File.Copy(Path.Combine(StubsDir(), "detection", file), Path.Combine(models, file));

        // The owner signs up first: that makes the organisation the camera goes in.
        Server = await ServerProcess.StartAsync(DataDir, settings);
        using (var signUp = new Browser(Server.Url))
            await signUp.SubmitAsync("/Account/Register", ("Email", "cam@example.com"), ("Password", "Passw0rd!-cam"),
                ("ConfirmPassword", "Passw0rd!-cam"), ("InvitationKey", AccountServer.InvitationKey));
        await Server.DisposeAsync();

        int tenantId;
        await using (var db = _host.Db()) tenantId = db.TenantUsers.Single().TenantId;
        var site = await _host.AddAsync(new Site { TenantId = tenantId, Name = "Yard" });
        // As the add dialog creates them, then as the settings page saves them (SaveGeneral, SaveDetection,
        // GenerateEdgeSecret).
        async Task<(Sensor, string)> LiveCameraAsync(string name)
        {
            var camera = await _host.SensorAsync(tenantId, site, name, SensorType.LiveCamera, "");
            camera.RtspUrl = SensorDataService.NormalizeRtspUrl(RtspUrl);
            camera.SnapshotIntervalSeconds = 2;
            await _host.Data.UpdateSensorAsync(camera);
            await _host.Data.UpdateDetectionSpecAsync(camera.Id, tenantId, new DetectionSpec
            {
                Enabled = true, RunOn = DetectionRunOn.Server, IntervalSeconds = 1,
                Groups = [DetectionGroup.People, DetectionGroup.Vehicles, DetectionGroup.Animals],
                Clip = new ClipSpec { Enabled = true },
            });
            return (camera, await _host.Data.RotateEdgeSecretAsync(camera.Id, tenantId));
        }
        (Camera, Secret) = await LiveCameraAsync("Gate");
        (Dock, DockSecret) = await LiveCameraAsync("Dock");
        Legacy = await _host.SensorAsync(tenantId, site, "Old gate", SensorType.Camera, "");
        LegacySecret = await _host.Data.RotateEdgeSecretAsync(Legacy.Id, tenantId);

        Server = await ServerProcess.StartAsync(DataDir, settings);
        Owner = new Browser(Server.Url);
        Assert.Equal("/", (await Owner.SubmitAsync("/Account/Login", ("Email", "cam@example.com"), ("Password", "Passw0rd!-cam"))).Location);
    }

    public static string StubsDir()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs"))) return Path.Combine(dir.FullName, "stubs");
        throw new DirectoryNotFoundException("No stubs folder above " + AppContext.BaseDirectory);
    }

    public ApplicationDbContext Db() => _host.Db();

    /// <summary>Connects as a Cyrerix Edge does for a camera: its token in the path, its secret in X-Edge-Secret.</summary>
    public async Task<ClientWebSocket> ConnectEdgeAsync(Guid token, string? secret)
    {
        var ws = new ClientWebSocket();
        ws.Options.CollectHttpResponseDetails = true;
        if (secret != null) ws.Options.SetRequestHeader(EdgeAuth.SecretHeader, secret);
        await ws.ConnectAsync(new Uri(Server.Url.Replace("http:", "ws:") + "/edge/" + token), CancellationToken.None);
        return ws;
    }

    public static async Task<JsonElement> ReceiveJsonAsync(WebSocket ws, string type)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var text = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, cts.Token);
                text.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            if (r.MessageType != WebSocketMessageType.Text) continue;
            var json = JsonDocument.Parse(text.ToArray()).RootElement;
            if (json.GetProperty("type").GetString() == type) return json;
        }
    }

    public async Task DisposeAsync()
    {
        Owner?.Dispose();
        if (Server is not null) await Server.DisposeAsync();
        _host.Dispose();
    }
}

public sealed class CameraTests(CameraServer f) : IClassFixture<CameraServer>
{
    /// <summary>
    /// The RTSP URL and snapshot interval saved for a Live Camera on its settings page reach the edge that
    /// captures it, in the config the server sends when the edge connects with the camera's secret.
    /// </summary>
    [Fact]
    public async Task ALiveCamerasSettingsReachTheEdgeThatCapturesIt()
    {
        using var edge = await f.ConnectEdgeAsync(f.Camera.Token, f.Secret);
        var config = await CameraServer.ReceiveJsonAsync(edge, "config");
        Assert.Equal(CameraServer.RtspUrl, config.GetProperty("rtspUrl").GetString());
        Assert.Equal(2, config.GetProperty("snapshotIntervalSeconds").GetInt32());
        // Detection runs on the server, as saved; clips are on, so the edge keeps a ring for them.
        Assert.False(config.GetProperty("detection").GetProperty("enabled").GetBoolean());
        Assert.Equal(JsonValueKind.Object, config.GetProperty("clips").ValueKind);
        await edge.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
    }

    /// <summary>The edge's sign-in: its secret lets a Live Camera in; a wrong or missing one, or a legacy camera, is refused.</summary>
    [Fact]
    public async Task AnEdgeSignsInForALiveCameraWithItsSecretOnly()
    {
        async Task<HttpStatusCode> Refused(Guid token, string? secret)
        {
            using var ws = new ClientWebSocket();
            ws.Options.CollectHttpResponseDetails = true;
            if (secret != null) ws.Options.SetRequestHeader(EdgeAuth.SecretHeader, secret);
            await Assert.ThrowsAsync<WebSocketException>(() =>
                ws.ConnectAsync(new Uri(f.Server.Url.Replace("http:", "ws:") + "/edge/" + token), CancellationToken.None));
            return ws.HttpStatusCode;
        }

        Assert.Equal(HttpStatusCode.Unauthorized, await Refused(f.Camera.Token, f.LegacySecret));
        Assert.Equal(HttpStatusCode.Unauthorized, await Refused(f.Camera.Token, null));
        Assert.Equal(HttpStatusCode.Forbidden, await Refused(f.Legacy.Token, f.LegacySecret));
        Assert.Equal(HttpStatusCode.NotFound, await Refused(Guid.NewGuid(), f.Secret));
    }

    /// <summary>
    /// A snapshot the edge sends is analysed on the server through the stand-in model: its coloured
    /// quarters come back as boxes in analysed.json, and as an ObjectDetected event that carries them and
    /// reserves a clip of the Live Camera.
    /// </summary>
    [Fact]
    public async Task ASnapshotIsAnalysedThroughTheModelIntoBoxesAndAnEvent()
    {
        using var edge = await f.ConnectEdgeAsync(f.Camera.Token, f.Secret);
        await CameraServer.ReceiveJsonAsync(edge, "config");
        await edge.SendAsync(EdgeFraming.Frame(EdgeFrameFlags.Snapshot, Picture()), WebSocketMessageType.Binary, true, CancellationToken.None);

        var detected = await EventuallyAsync(async () =>
        {
            await using var db = f.Db();
            return await db.NormalizedEvents.FirstOrDefaultAsync(e => e.SensorId == f.Camera.Id && e.EventType == "ObjectDetected");
        });
        var payload = DetectionEventPayload.Parse(detected.RawPayload!)!;
        Assert.Equal("stub-detector", payload.Model);
        // The red cell of the model's 4×4 grid is a person, the four blue ones dogs; the grey rest finds nothing.
        Assert.Equal([DetectionGroup.People, DetectionGroup.Animals], payload.Groups);
        // A person in the scene ranks the detection above one of animals or vehicles alone.
        Assert.Equal(EventSeverity.High, detected.Severity);
        var person = Assert.Single(payload.Objects, o => o.Label == "person");
        Assert.All(person.Box, v => Assert.InRange(v, 0, 0.25));
        Assert.Equal(4, payload.Objects.Count(o => o.Label == "dog"));
        Assert.Equal(5, payload.Objects.Count);
        Assert.NotNull(detected.CameraClipId);

        var analysed = await f.Owner.GetAsync($"/camera/{f.Camera.Id}/analysed.json");
        Assert.Equal(HttpStatusCode.OK, analysed.Status);
        Assert.Contains("\"person\"", analysed.Html);
        await edge.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
    }

    /// <summary>
    /// A detection on a camera whose edge records clips asks the edge for one; the edge uploads it to
    /// /edge/clip/{token}/{clipId}, and the server stores it as MP4 and serves it. The server converts the
    /// clip with ffmpeg, and the clip is made with ffmpeg here: this test needs ffmpeg on PATH.
    /// </summary>
    [Fact]
    public async Task AClipRecordedOnDetectionIsStoredAndServed()
    {
        using var edge = await f.ConnectEdgeAsync(f.Dock.Token, f.DockSecret);
        await CameraServer.ReceiveJsonAsync(edge, "config");
        var hello = JsonSerializer.SerializeToUtf8Bytes(new EdgeHello(AppInfo.Version, [EdgeCapabilityNames.Clips], AppInfo.EdgeProtocol));
        await edge.SendAsync(hello, WebSocketMessageType.Text, true, CancellationToken.None);
        await edge.SendAsync(EdgeFraming.Frame(EdgeFrameFlags.Snapshot, Picture()), WebSocketMessageType.Binary, true, CancellationToken.None);

        var clipId = (await CameraServer.ReceiveJsonAsync(edge, "clip")).GetProperty("clipId").GetInt32();
        using (var http = new HttpClient())
        {
            var upload = new HttpRequestMessage(HttpMethod.Post, $"{f.Server.Url}/edge/clip/{f.Dock.Token}/{clipId}")
            {
                Content = new ByteArrayContent(await TransportStreamAsync()),
            };
            upload.Content.Headers.ContentType = new("video/mp2t");
            upload.Headers.Add(EdgeAuth.SecretHeader, f.DockSecret);
            Assert.Equal(HttpStatusCode.NoContent, (await http.SendAsync(upload)).StatusCode);
        }

        var served = await EventuallyAsync(async () =>
            await f.Owner.GetAsync($"/camera/clip/{clipId}") is { Status: HttpStatusCode.OK } page ? page : null);
        Assert.Equal("ftyp", served.Html.Substring(4, 4));
        await using var db = f.Db();
        Assert.True(await db.NormalizedEvents.AnyAsync(e => e.SensorId == f.Dock.Id && e.EventType == "ObjectDetected" && e.CameraClipId == clipId));
        await edge.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
    }

    /// <summary>Two seconds of H.264 test pattern in MPEG-TS, as an edge cuts from its ring.</summary>
    private static async Task<byte[]> TransportStreamAsync()
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=10", "-t", "2",
                     "-c:v", "libx264", "-pix_fmt", "yuv420p", "-f", "mpegts", "pipe:1" })
            psi.ArgumentList.Add(a);
        using var ffmpeg = Process.Start(psi)!;
        var ts = new MemoryStream();
        var errors = ffmpeg.StandardError.ReadToEndAsync();
        await ffmpeg.StandardOutput.BaseStream.CopyToAsync(ts);
        await ffmpeg.WaitForExitAsync();
        Assert.True(ffmpeg.ExitCode == 0, await errors);
        return ts.ToArray();
    }

    /// <summary>A 256×256 JPEG: grey, with a red top-left sixteenth and a blue bottom-right quarter.</summary>
    private static byte[] Picture()
    {
        using var image = new Image<Rgb24>(256, 256);
        image.ProcessPixelRows(rows =>
        {
            for (var y = 0; y < 256; y++)
            {
                var row = rows.GetRowSpan(y);
                for (var x = 0; x < 256; x++)
                    row[x] = x < 64 && y < 64 ? new Rgb24(230, 20, 20)
                        : x >= 128 && y >= 128 ? new Rgb24(20, 20, 230)
                        : new Rgb24(128, 128, 128);
            }
        });
        var jpeg = new MemoryStream();
        image.SaveAsJpeg(jpeg);
        return jpeg.ToArray();
    }

    private static async Task<T> EventuallyAsync<T>(Func<Task<T?>> probe) where T : class
    {
        for (var i = 0; i < 200; i++)
        {
            if (await probe() is { } found) return found;
            await Task.Delay(100);
        }
        throw new TimeoutException("Nothing arrived in 20 s.");
    }
}
