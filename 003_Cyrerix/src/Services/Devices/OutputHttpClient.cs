using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.DependencyInjection;

namespace Cyrerix.Services.Devices;

/// <summary>How ONE request travels from us to an output's own device. A <c>null</c> RelayId talks
/// to it from this machine — for a device that is reachable here or on the internet — and a binding
/// has that device's address asking from its own LAN (ADR-0293), under the agent's own URL guard.
/// Outbound addresses are a closed door here too (ADR-0173): a device on the same LAN is reachable
/// this way, so an address must be allowed by an operator.</summary>
public sealed class OutputHttpClient(
    IHttpClientFactory http,
    [FromKeyedServices(OutputHttpClient.PolicyKey)] OutboundUrlPolicy policy,
    IHttpRelay relay,
    ILogger<OutputHttpClient> log)
{
    /// <summary>The name of the HTTP client this class uses, which keeps it apart from the
    /// clients the rest of Cyrerix uses.</summary>
    public const string ClientName = "output";

    /// <summary>The key the outputs' URL policy is registered under.</summary>
    public const string PolicyKey = "outputs";

    /// <summary>How much of the answer to keep: the commands' are a line, the states' have to fit.</summary>
    public const int MaxBodyBytes = 16 * 1024;

    /// <summary>Sends one request. The answer reaching us does not mean the device did anything:
    /// <see cref="OutputHttpResponse.StatusCode"/> is the answer. A <paramref name="relayId"/>
    /// has that site's agent ask instead — and the command waits on the agent.</summary>
    public async Task<OutputHttpResponse> SendAsync(
        OutputHttpRequest request, int? relayId, int tenantId, CancellationToken ct)
        => relayId is { } id
            ? await relay.SendAsync(id, tenantId, request, ct)
            : await SendDirectAsync(request, ct);

    /// <summary>
    /// Talks to the device from this machine, never through an agent. Every failure it can foresee
    /// becomes a failed response rather than an exception; only a cancellation by the caller's own
    /// token propagates.
    /// </summary>
    public async Task<OutputHttpResponse> SendDirectAsync(OutputHttpRequest request, CancellationToken ct)
    {
        // A null method means the verb is not one the policy allows, so nothing is resolved or
        // sent for it.
        var method = OutboundUrlPolicy.Method(request.Method);
        if (method is null)
            return OutputHttpResponse.Failed($"{request.Method} is not allowed (GET, POST and PUT only).");

        // The policy resolves the name and judges the result; a null Uri means it refused, and
        // Error holds why.
        var checked_ = await policy.CheckResolvedAsync(request.Url, ct);
        if (checked_.Uri is null)
            return OutputHttpResponse.Failed(
                $"The address is not allowed: {checked_.Error}. An operator can allow it under Outputs:AllowedHosts.");

        // Taken from the checked Uri, not from request.Url, so the messages below name the host
        // that was actually judged.
        var host = checked_.Uri.Host;
        using var message = new HttpRequestMessage(method, checked_.Uri);

        // Connect to exactly what the guard answered (ADR-0189) — the answer may not be what a
        // fresh lookup of the name would give us.
        if (checked_.Addresses is { Length: > 0 })
            message.Options.Set(OutboundUrlPolicy.PinnedAddresses, checked_.Addresses);

        // TryAddWithoutValidation lets through what the profile's own header checks already
        // passed; a name HttpRequestHeaders refuses, such as a content header, is dropped without
        // a word.
        if (request.Headers is not null)
            foreach (var (name, value) in request.Headers)
                message.Headers.TryAddWithoutValidation(name, value);

        var body = request.Body;
        // A GET carries no body even when the profile has one.
        if (body is not null && method != HttpMethod.Get)
        {
            // The body is sent as the operator wrote it, under the content type the profile gives.
            message.Content = new StringContent(body, Encoding.UTF8);
            // A content type that does not parse falls back to application/json rather than
            // failing the command; a null one means JSON too, matching TargetOfBody.
            message.Content.Headers.ContentType = MediaTypeHeaderValue.TryParse(request.ContentType ?? "application/json", out var ct2)
                ? ct2
                : new MediaTypeHeaderValue("application/json");
        }

        // Linked to the caller's token, so either the caller or the deadline can end the request;
        // the filter on the first catch tells the two apart.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The operator's timeout is clamped to 1–30 seconds: 0 becomes 1, 120 becomes 30.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(request.TimeoutSeconds, 1, 30)));

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body can be read in
            // capped pieces instead of buffered whole; the same deadline covers both.
            using var response = await http.CreateClient(ClientName).SendAsync(
                message, HttpCompletionOption.ResponseHeadersRead, timeout.Token);

            return new OutputHttpResponse((int)response.StatusCode, await ReadBodyAsync(response.Content, timeout.Token), null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the deadline fired and the caller did not cancel; a caller's
            // cancellation goes on up as an exception.
            return OutputHttpResponse.Failed($"{host} did not answer in time.");
        }
        catch (HttpRequestException ex)
        {
            // The full exception goes only to the debug log; the operator gets its first line.
            log.LogDebug(ex, "Output request to {Host} failed", host);
            return OutputHttpResponse.Failed($"Could not reach {host}: {Short(ex)}");
        }
    }

    /// <summary>Reads the answer, but never holds more than <see cref="MaxBodyBytes"/> of it.</summary>
    private static async Task<string> ReadBodyAsync(HttpContent content, CancellationToken ct)
    {
        // Reads at most MaxBodyBytes and then stops; whatever is left of a longer answer is never
        // read, and disposing the response drops it.
        await using var stream = await content.ReadAsStreamAsync(ct);
        var buffer = new byte[MaxBodyBytes];
        var read = 0;
        while (read < buffer.Length)
        {
            // A stream may return fewer bytes than asked, so the loop goes on until the buffer is
            // full or the stream ends.
            var n = await stream.ReadAsync(buffer.AsMemory(read), ct);
            if (n == 0) break;
            read += n;
        }
        // A multi-byte character cut at the 16 KiB mark decodes as a replacement character instead
        // of throwing.
        return Encoding.UTF8.GetString(buffer, 0, read);
    }

    /// <summary>The first line of an error, without exception chains.</summary>
    private static string Short(HttpRequestException ex)
        => (ex.InnerException?.Message ?? ex.Message).Split('\n')[0].Trim();
}
