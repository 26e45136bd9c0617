using System.Net;
using System.Net.Http.Json;
using Cyrerix.Edge;

namespace Cyrerix.Updater;

/// <summary>
/// An edge's source: the release its server installed, asked for at <c>/edge/update/*</c> with one
/// camera's token and the edge secret. The server passes on its own signed manifest, which is
/// verified here as from any other source.
/// </summary>
public sealed class ServerReleaseSource : IReleaseSource
{
    /// <summary>The manifest answer: the signed manifest and its signature file, each base64.</summary>
    public sealed record ManifestResponse(string Manifest, string Signature);

    private readonly HttpClient _http;
    private readonly string _serverUrl;
    private readonly Guid _token;
    private readonly string _secret;

    public ServerReleaseSource(HttpClient http, string serverUrl, Guid token, string secret)
    {
        _http = http;
        _serverUrl = serverUrl;
        _token = token;
        _secret = secret;
    }

    /// <summary>The client's handler. Redirects off: the edge secret must never follow one onto another host or down to http.</summary>
    public static HttpMessageHandler CreateHandler() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(15),
    };

    public string Describe => "the server at " + new Uri(_serverUrl.Trim()).Authority;

    /// <summary>
    /// The server keeps offering the release it installed after the manifest's expiry, so expiry
    /// is not enforced here; the replay guard still refuses a step back.
    /// </summary>
    public bool EnforcesExpiry => false;

    public async Task<(byte[] Manifest, byte[] Signature)?> GetManifestAsync(CancellationToken ct)
    {
        using var request = Request("edge/update/manifest");
        using var response = await _http.SendAsync(request, ct);
        // A server not installed from a signed release has nothing to offer.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<ManifestResponse>(ReleaseManifest.Json, ct)
            ?? throw new UpdateException($"{Describe} answered an empty manifest.");
        try { return (Convert.FromBase64String(body.Manifest), Convert.FromBase64String(body.Signature)); }
        catch (FormatException) { throw new UpdateException($"{Describe} answered a manifest that is not base64."); }
    }

    public async Task DownloadAsync(ReleaseManifest manifest, string rid, string destFile, CancellationToken ct)
    {
        // The version is sent along, so a server that moved on in between answers a conflict
        // rather than another release's archive.
        using var request = Request($"edge/update/artifact/{Uri.EscapeDataString(rid)}?version={Uri.EscapeDataString(manifest.Version)}");
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destFile))!);
        await using var file = File.Create(destFile);
        await response.Content.CopyToAsync(file, ct);
    }

    private HttpRequestMessage Request(string path)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, EdgeServerUrl.Http(_serverUrl, path, true));
        request.Headers.Add("X-Edge-Token", _token.ToString());
        request.Headers.Add("X-Edge-Secret", _secret);
        return request;
    }
}
