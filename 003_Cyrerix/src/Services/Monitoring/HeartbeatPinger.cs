using System.Net.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Cyrerix.Services.Monitoring;

/// <summary>
/// Sends a periodic outbound request to a ping service configured by the operator. The service
/// needs no data: it emails when pings stop coming, which is the only way to learn that the
/// *whole* process is down and therefore cannot warn anyone itself.
/// It never runs without a target URL, and it withholds the ping when the server is unhealthy.
/// </summary>
public sealed class HeartbeatPinger : BackgroundService
{
    public const string ClientName = "monitoring-heartbeat";
    public const string LoopName = "heartbeat-ping";

    private readonly HealthCheckService _health;
    private readonly IHttpClientFactory _clients;
    private readonly MonitoringOptions _options;
    private readonly ILogger<HeartbeatPinger> _log;
    private readonly ServiceLiveness? _liveness;
    private readonly TimeProvider? _clock;
    private bool _lastFailed;

    public HeartbeatPinger(HealthCheckService health, IHttpClientFactory clients, IConfiguration config, ILogger<HeartbeatPinger> log,
                           ServiceLiveness? liveness = null, TimeProvider? clock = null)
    {
        _health = health;
        _clients = clients;
        _log = log;
        _liveness = liveness;
        _clock = clock;
        _options = MonitoringOptions.From(config);
    }

    /// <summary>Parses the configured target; null when it is not an absolute http or https URL.</summary>
    internal static Uri? Target(string? url) =>
        !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                ? uri
                : null;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // No URL at all means the heartbeat is switched off, which is quiet; only a URL that is
        // present but unusable is logged as an error.
        if (string.IsNullOrWhiteSpace(_options.HeartbeatUrl))
        {
            return;
        }

        var target = Target(_options.HeartbeatUrl);
        if (target == null)
        {
            _log.LogError("Monitoring:HeartbeatUrl is not an absolute http(s) URL; no heartbeat is sent");
            return;
        }

        _log.LogInformation("Outbound heartbeat to {Host} every {Seconds} s while the server is not unhealthy",
            target.Host, _options.HeartbeatInterval.TotalSeconds);

        // Same supervision as the background jobs: a run that throws has to be visible in the
        // health output. An outbound ping that stops without a word is the one the whole
        // mechanism exists for.
        await ResilientLoop.RunAsync(LoopName, LoopImportance.Optional, _options.HeartbeatInterval,
            ct => PingAsync(target, ct), _log, stoppingToken, _liveness, _clock);
    }

    internal async Task<bool> PingAsync(Uri target, CancellationToken ct)
    {
        var report = await _health.CheckHealthAsync(ct);
        // Degraded still pings; only Unhealthy holds it back, so the ping service notices only
        // then or when the process is gone.
        if (report.Status == HealthStatus.Unhealthy)
        {
            // The whole point: the service telling us things are bad must not be told that they are fine.
            _log.LogWarning("Heartbeat to {Host} withheld: the server is unhealthy", target.Host);
            return false;
        }

        string? reason;
        try
        {
            using var client = _clients.CreateClient(ClientName);
            // Reads only the headers; the status code is all that matters and the body is never
            // read.
            using var response = await client.GetAsync(target, HttpCompletionOption.ResponseHeadersRead, ct);
            reason = response.IsSuccessStatusCode ? null : $"HTTP {(int)response.StatusCode}";
        }
        catch (HttpRequestException ex)
        {
            // When the request error is Unknown, the inner exception type says more than the enum
            // does.
            reason = ex.HttpRequestError == HttpRequestError.Unknown
                ? ex.InnerException?.GetType().Name ?? "the request failed"
                : ex.HttpRequestError.ToString();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            reason = "timed out";
        }

        if (reason == null)
        {
            if (_lastFailed)
            {
                _log.LogInformation("Heartbeat to {Host} works again", target.Host);
            }
            // Reset only on success, so "works again" is logged once after a run of failures.
            _lastFailed = false;
            return true;
        }

        // The first failure weighs more than each repetition; after that once per pass.
        _log.Log(_lastFailed ? LogLevel.Debug : LogLevel.Warning, "Heartbeat to {Host} failed: {Reason}", target.Host, reason);
        _lastFailed = true;
        return false;
    }
}
