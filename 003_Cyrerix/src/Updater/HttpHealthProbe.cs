/*
 * Probes the running service over HTTP. One request to the health URL is judged only by its status
 * code. A second request reads version and live_viewers from the status URL, and both results are
 * folded into a ServiceProbe.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Cyrerix.Services;

namespace Cyrerix.Updater;

public sealed class HttpHealthProbe : IHealthProbe
{
    private readonly HttpClient _http;
    private readonly string _healthUrl, _statusUrl;

    public HttpHealthProbe(HttpClient http, string healthUrl, string statusUrl)
    {
        _http = http;
        _healthUrl = healthUrl;
        _statusUrl = statusUrl;
    }

    public async Task<ServiceProbe> ProbeAsync(CancellationToken ct)
    {
        using HttpResponseMessage health = await _http.GetAsync(_healthUrl, ct);
        StatusBody? body = await _http.GetFromJsonAsync<StatusBody>(_statusUrl, ReleaseManifest.Json, ct);
        // A missing status body or a missing live_viewers field counts as no live viewers.
        return new ServiceProbe(health.IsSuccessStatusCode, body?.Version, body?.LiveViewers ?? false);
    }

    private sealed record StatusBody(
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("live_viewers")] bool? LiveViewers);
}
