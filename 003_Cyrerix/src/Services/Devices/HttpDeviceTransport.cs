using System.Text.Json.Nodes;

using Microsoft.Extensions.DependencyInjection;

using Cyrerix.Models;

using static Cyrerix.Models.OutputCommands;

namespace Cyrerix.Services.Devices;

/// <summary>
/// What a command's outcome means, as the transport sees it. Separate from the device's
/// <see cref="CommandStatus"/>, which also knows about acknowledgement and about rows that
/// are merely waiting for a device to come back.
/// </summary>
public enum TransportOutcome
{
    /// <summary>Sent; the device confirms on its own later (or never).</summary>
    Sent,

    /// <summary>Sent, and the device has said it executed.</summary>
    Acknowledged,

    /// <summary>Not sent, and may never be: unreachable, rejected, malformed.</summary>
    Failed,
}

/// <summary>What one transport said about sending one command.</summary>
public sealed record TransportResult(TransportOutcome Outcome, string? Error = null, bool ExpectsAck = false)
{
    /// <summary>The device accepted the command.</summary>
    public static readonly TransportResult Acknowledged = new(TransportOutcome.Acknowledged);

    public static TransportResult Sent(bool expectsAck) => new(TransportOutcome.Sent, null, expectsAck);

    public static TransportResult Failed(string error) => new(TransportOutcome.Failed, error);
}

/// <summary>
/// Talks to an output over the network, for the devices whose protocol is HTTP. The server
/// reaches the device itself, directly or through a relay it has paired — it never asks a
/// browser to do it, which is the whole reason this service exists: the browser cannot reach
/// a device behind the same NAT it can, and <c>no-cors</c> told nobody whether it worked.
///
/// A device with no state endpoint cannot say what it is, so the server assumes: it writes
/// what it just did into the output's history, so the dashboard shows a switch where there is
/// no way to find one out — and says “assumed” — and a warning that lasts a while is seen to
/// go off rather than simply stopping.
/// </summary>
public sealed class HttpDeviceTransport(
    OutputHttpClient client,
    OutputStatePoller poller,
    IServiceScopeFactory scopes,
    OutputStateStore states,
    ILogger<HttpDeviceTransport> log) : IDeviceTransport
{
    public DeviceProtocol Protocol => DeviceProtocol.Http;

    /// <summary>
    /// Every failure comes back as a Failed result rather than an exception, so callers read the
    /// outcome and need no try block.
    /// </summary>
    public async Task<TransportResult> SendAsync(OutboundCommand cmd, CancellationToken ct)
    {
        HttpOutputProfile? profile = cmd.Output.Http;
        if (profile is null)
            return TransportResult.Failed("The output has no HTTP settings.");

        (string? url, string? method, string? body) = profile.For(cmd.Command);
        if (url is null)
            return TransportResult.Failed("No URL is configured for “" + OutputCommands.Label(cmd.Command) + "”.");

        // The body is rendered for its content type, so the values fit the shape it has.
        Dictionary<string, string> values = OutputHttpTemplate.Values(cmd.Command, cmd.Args, cmd.Sensor.Id, cmd.Sensor.Name, cmd.CorrelationId);

        // The method comes from the profile and is used unchecked once the URL is known to exist.
        var req = new OutputHttpRequest(
            Method: method!,
            Url: OutputHttpTemplate.Render(url, values, TemplateTarget.Url),
            Body: body is null ? null : OutputHttpTemplate.Render(body, values, OutputHttpTemplate.TargetOfBody(profile.ContentType)),
            ContentType: profile.ContentType,
            Headers: profile.Headers?.ToDictionary(h => h.Key, h => OutputHttpTemplate.Render(h.Value, values, TemplateTarget.Text)),
            TimeoutSeconds: profile.TimeoutSeconds);

        // The relay id and tenant go along with the request, so the client can route it through a
        // relay paired to this tenant.
        OutputHttpResponse response = await client.SendAsync(req, profile.RelayId, cmd.Sensor.TenantId, ct);
        if (response.Error is { } error)
            return TransportResult.Failed(error);
        // Only the first 120 characters of a non-success body go into the error, and nothing is
        // added when the body is empty.
        if (!response.Ok)
            return TransportResult.Failed($"The device answered HTTP {response.Status}" + (OutputHttpTemplate.Brief(response.Body, 120) is { Length: > 0 } b ? ": " + b : "."));

        // Answering a command is not the same as saying where a device now is, so ask —
        // everyone, or a page left open would still be showing the old reading until its
        // next scheduled poll, wherever the change came from. With a state endpoint the next
        // reading is the truth.
        if (profile.State is not { Url: { Length: > 0 } })
            await AssumeAsync(cmd);
        else
            poller.PollSoon(cmd.Sensor.Id);

        // The device is reported as Acknowledged even when the state is only assumed, because the
        // HTTP answer is its acknowledgement.
        return TransportResult.Acknowledged;
    }

    /// <summary>
    /// Records what a command does, for what can never be asked. A switch is one write; a
    /// <c>warn</c> that switches back somewhere a while later. A toggle flips whatever was
    /// last known, or turns on when there is nothing to go on — because that is what tapping
    /// a switch whose state you cannot see means.
    /// </summary>
    private async Task AssumeAsync(OutboundCommand cmd)
    {
        try
        {
            string commandTag = cmd.Command;
            // The last known reading is read before anything is written, so that toggle can flip
            // it.
            OutputStateStore.State last = await states.GetAsync(cmd.Sensor.Id);

            // What this command does to the reading, or nothing, when it is not one that moves
            // a reading.
            OutputStateReport? report = AssumedState.For(cmd.Sensor.Type, cmd.Output, cmd.Command, cmd.Args, last);

            if (report is null)
                return;

            // The reading is written before the warning timer starts, so the timer later finds
            // this same assumed "on".
            await IngestAsync(cmd.Sensor.Id, report, commandTag + " accepted");

            // A warning is not a switch, it is a pulse: it turns back off, for as long as it
            // asked to be heard. Timed here too, where there is no device to count it down —
            // and only ever off, and only on this reading: if a real one has arrived in the
            // meantime, it is the one to trust, and this never spoke for the device.
            if (commandTag == "warn")
            {
                // A warning given with no duration lasts 30 seconds.
                int seconds = cmd.Args.DurationSeconds ?? 30;
                // The task is fire-and-forget: it takes no token and is not awaited, so it
                // outlives the request, and its errors are only logged.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(seconds));
                        OutputStateStore.State current = await states.GetAsync(cmd.Sensor.Id);

                        // The switch back to 0 happens only if the reading is still 1 and still
                        // assumed. A real reading, or a newer command, that arrived in the
                        // meantime is left standing.
                        if (current.Value == 1 && current.Attribute("assumed") is "True" or "true")
                            await IngestAsync(cmd.Sensor.Id, new OutputStateReport(0, new JsonObject { ["assumed"] = true }), "warning ended");
                    }
                    catch (Exception ex)
                    {
                        log.LogError(ex, "HTTP output {SensorId}: assuming the end of the warning failed", cmd.Sensor.Id);
                    }
                });
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation goes back to the caller; any other failure to record the assumed state
            // is logged and never fails a command that was already sent.
            log.LogError(ex, "HTTP output {SensorId}: could not record the assumed state", cmd.Sensor.Id);
        }
    }

    /// <summary>
    /// Records a reading. A scope of its own, because the caller may be a background task
    /// and not holding one.
    /// </summary>
    private async Task IngestAsync(int sensorId, OutputStateReport report, string what)
    {
        using IServiceScope scope = scopes.CreateScope();

        // A resolve from the scope this method creates, so it never depends on the caller's scope
        // still being alive.
        var ingestion = scope.ServiceProvider.GetRequiredService<EventIngestionService>();

        await ingestion.IngestStateAsync(
            sensorId,
            report,
            new IngestSource(
                "Http",
                "",
                $"output/{sensorId}",
                "",
                what,
                "assumed"));
    }
}

/// <summary>
/// What an output is assumed to now be, for an output with no way to ask — a light, a switch,
/// anything whose command does not itself say what it did.
///
/// There is nothing else to say it with: if a device has no endpoint that reports its state,
/// then switching it is the only thing Cyrerix sees happen to it, and the history is honest
/// about that — these readings carry <c>assumed</c>, and attributes say what else is known:
/// <c>on</c> and <c>level</c> for a light, <c>position</c> for a gate asked to go somewhere,
/// and <c>setpoint</c>, <c>mode</c>, <c>speed</c>, <c>option</c>, <c>kelvin</c> or
/// <c>color</c> where the command set one.
/// </summary>
public static class AssumedState
{
    /// <summary>
    /// What <paramref name="command"/> does to a device whose only witness is itself, or
    /// <c>null</c> for a command that does not move a reading.
    /// </summary>
    public static OutputStateReport? For(SensorType type, ResolvedOutput output, string command, CommandArgs args, OutputStateStore.State previous)
    {
        // "assumed" is always the first attribute, which is why a count of 1 below means nothing
        // else was learned.
        var attributes = new JsonObject { ["assumed"] = true };
        double? value = null;

        if (command == "toggle")
        {
            // "On" is anything other than off.
            bool on = previous.Value > 0 || previous.Attribute("on") is "True" or "true";
            // Only lights and dimmers carry an "on" attribute, so a toggle can say a light is on
            // without knowing the level it came on at.
            bool isLight = type is SensorType.Light or SensorType.Dimmer;

            if (isLight)
            {
                if (on)
                {
                    value = 0;
                    attributes["on"] = false;
                }
                else
                {
                    // The value stays null here: the light is on, but the level it came back at is
                    // unknown.
                    attributes["on"] = true;
                }
            }
            else
            {
                // Anything that is not a light is written as plain 0 or 1; for example, a previous
                // reading of 0.4 counts as on, so the toggle writes 0.
                value = on ? 0 : 1;
            }

            return new OutputStateReport(value, attributes);
        }

        // Commands the output cannot predict, such as unknown ones, produce no reading at all.
        if (output.Expect(command, args) is not { } expectation)
            return null;

        if (expectation.Value is { } target)
        {
            value = target;
            if (type is SensorType.Light or SensorType.Dimmer)
            {
                // A target of 0 means off, so "level" is recorded only for a positive target. A
                // target of 60 writes on=true and level=60.
                attributes["on"] = target > 0;
                if (target > 0)
                    attributes["level"] = target;
            }
            else if (type == SensorType.GarageDoor)
            {
                attributes["position"] = target;
            }
        }
        else if (expectation.NonZero)
        {
            // On/open, with no level the command itself implied — a door asked to open,
            // a light asked on at whatever level it was configured to come on at, which
            // the command does not know.
            attributes["on"] = true;
        }

        // These attributes are added as well as any value, and only when the command carried the
        // matching argument.
        switch (command)
        {
            case "set_setpoint":
                if (args.Setpoint is { } setpoint)
                    attributes["setpoint"] = setpoint;

                break;

            case "set_mode":
                if (args.Mode is { } mode)
                    attributes["mode"] = mode.ToLowerInvariant();

                break;

            case "set_speed":
                if (args.Speed is { } speed)
                    attributes["speed"] = speed.ToLowerInvariant();

                break;

            case "select":
                if (args.Option is { } option)
                    attributes["option"] = option;

                break;

            case "set_color_temp":
                if (args.Kelvin is { } kelvin)
                    attributes["kelvin"] = kelvin;

                break;

            case "set_color":
                if (args.Color is { } color)
                    attributes["color"] = color;

                break;
        }

        // The report is dropped when there is no value and no attribute beyond "assumed", as with
        // set_mode sent without a mode.
        return value is null && attributes.Count == 1 ? null : new OutputStateReport(value, attributes);
    }
}
