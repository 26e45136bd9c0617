using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Devices;

namespace Cyrerix.Frontends;

// MQTT frontend: an MQTT broker built on the existing services.
//   * Per connection: the user name is the token GUID; it is looked up as a sensor first,
//     then as a person. Unknown tokens are refused with BadUserNameOrPassword.
//   * Publish ingest: payloads are parsed by PayloadParser and handed to the same
//     EventIngestionService calls the other listeners use. The shared IngestRateLimiter
//     applies; over the limit, the publish is refused with QuotaExceeded and nothing is
//     stored. Oversized payloads get the connection closed.
//   * SUBSCRIBE: a sensor session may subscribe to the command topics of its own
//     sibling outputs only; everything else is refused.
//   * Command delivery: commands are injected on the output's command topic and are
//     delivered only to connections that were granted that output.
//   * Device publishes on command, ack and state topics of its own outputs are handled
//     here: acks go to the CommandTracker, states are ingested as output state.
//
// Failures are per-client and logged; the listener itself never dies from a bad payload or bad
// credentials.
public sealed class MqttFrontend : BackgroundService, IDeviceTransport
{
    public const string ListenerName = "mqtt";

    private const string TokenSessionKey = "cyrerix.token";
    private const string SessionKey = "cyrerix.session";
    private const string InjectedKey = "cyrerix.injected";
    private const string TargetProperty = "cyrerix-sensor";
    private const string ServerClientId = "cyrerix";
    private const int MaxPayloadBytes = 10 * 1024 * 1024;
    private const int MaxClients = 2000;

    private static readonly TimeSpan ReconcileInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Knowledge about one accepted connection: the token it authenticated with and the command
    /// topics it was granted to receive.
    /// </summary>
    private sealed class Session
    {
        public Session(Guid token, int? sensorId, string remoteIp)
        {
            Token = token;
            AcceptedAt = Environment.TickCount64;
            RemoteIp = remoteIp;
            SensorId = sensorId;
            // Ordinal comparison matches MQTT topic equality, which is case-sensitive and
            // byte-exact.
            Topics = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);
        }

        public Guid Token { get; }

        /// <summary>Environment.TickCount64 at acceptance - the reconcile pass spares entries
        /// accepted only moments ago.</summary>
        public long AcceptedAt { get; }

        /// <summary>Peer address for device-attributable event rows.</summary>
        public string RemoteIp { get; }

        /// <summary>The device itself (the token names a sensor), or null for a person session.</summary>
        public int? SensorId { get; }

        /// <summary>
        /// Command topics granted to this connection, mapped to the output's sensor id.
        /// </summary>
        public ConcurrentDictionary<string, int> Topics { get; }

        /// <summary>
        /// This is a linear scan over the granted topics. A connection holding several topics for
        /// the same output still answers true once.
        /// </summary>
        public bool Receives(int sensorId) => Topics.Values.Contains(sensorId);
    }

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<MqttFrontend> _log;
    private readonly ListenerStatus _status;
    private readonly SensorCache _sensors;
    private readonly CommandTracker _tracker;
    private readonly IngestRateLimiter _limiter;
    private readonly IHostEnvironment _env;
    private readonly int _port;
    private readonly bool _plainEnabled;
    private readonly ListenerTlsSettings _tls;
    private readonly int _tlsPort;
    private int _clients;
    private MqttServer? _server;

    /// <summary>
    /// Connection knowledge by MQTT client id (MQTTnet keys its session bookkeeping by it too).
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new(StringComparer.Ordinal);

    public MqttFrontend(IServiceScopeFactory scopes, ILogger<MqttFrontend> log, ListenerStatus status,
        IConfiguration config, SensorCache sensors, CommandTracker tracker, IngestRateLimiter limiter,
        IHostEnvironment env)
    {
        _scopes = scopes;
        _log = log;
        _status = status;
        _sensors = sensors;
        _tracker = tracker;
        _limiter = limiter;
        _env = env;
        _port = config.GetValue("CyrerixMqtt:Port", 1883);
        _plainEnabled = config.GetValue("CyrerixMqtt:PlainEnabled", true);
        _tls = ListenerTlsSettings.From(config, "CyrerixMqtt:Tls");
        _tlsPort = config.GetValue("CyrerixMqtt:Tls:Port", 8883);
    }

    public DeviceProtocol Protocol => DeviceProtocol.Mqtt;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _status.Set(ListenerName, ListenerStatus.State.Starting, null);

        var builder = new MqttServerOptionsBuilder()
            .WithDefaultCommunicationTimeout(TimeSpan.FromSeconds(30))
            // Bounds the queued outbound messages per connected client.
            .WithMaxPendingMessagesPerClient(100);

        builder = _plainEnabled
            ? builder.WithDefaultEndpoint().WithDefaultEndpointPort(_port)
            : builder.WithoutDefaultEndpoint();

        // Endpoint summary for the log lines.
        var where = _plainEnabled ? $"port {_port}" : "";

        // The certificate belongs to this method. It is disposed in the outer finally, after the
        // server that uses it has been disposed.
        X509Certificate2? ownedCertificate = null;
        if (_tls.Enabled)
        {
            try
            {
                ownedCertificate = _tls.Load(ListenerTlsSettings.BaseDir(_env));
            }
            catch (Exception ex) when (ex is InvalidOperationException or CryptographicException
                or IOException or UnauthorizedAccessException)
            {
                // The endpoint's certificate is unusable - log it, report the listener as
                // failed and keep the process alive.
                _log.LogCritical(ex, "MQTT frontend: the TLS certificate (CyrerixMqtt:Tls) could not be loaded; MQTT is unavailable");
                _status.Set(ListenerName, ListenerStatus.State.Failed, $"TLS certificate: {ex.Message}");
                return;
            }

            // TLS 1.2 is the floor.
            builder = builder
                .WithEncryptedEndpoint()
                .WithEncryptedEndpointPort(_tlsPort)
                .WithEncryptionCertificate(ownedCertificate)
                .WithEncryptionSslProtocol(SslProtocols.Tls12 | SslProtocols.Tls13);
            where += $"{(where.Length > 0 ? ", " : "")}TLS port {_tlsPort}";
        }
        else if (!_plainEnabled)
        {
            _log.LogCritical("MQTT frontend: CyrerixMqtt:PlainEnabled is false and CyrerixMqtt:Tls:Enabled is not true — no endpoint to listen on");
            _status.Set(ListenerName, ListenerStatus.State.Failed, "no endpoint: PlainEnabled=false without Tls:Enabled");
            return;
        }

        try
        {
            var server = new MqttServerFactory().CreateMqttServer(builder.Build());
            try
            {
                server.ValidatingConnectionAsync += ValidateConnectionAsync;
                server.ClientDisconnectedAsync += ClientDisconnectedAsync;
                server.InterceptingSubscriptionAsync += InterceptSubscriptionAsync;
                server.InterceptingUnsubscriptionAsync += InterceptUnsubscriptionAsync;
                server.InterceptingClientEnqueueAsync += InterceptEnqueueAsync;
                server.InterceptingPublishAsync += HandlePublishAsync;

                try
                {
                    await server.StartAsync();
                }
                catch (Exception ex)
                {
                    // Port in use, permission issue, OS blocked - the listener degrades,
                    // the process lives; availability lands in logs and ListenerStatus.
                    _log.LogCritical(ex, "MQTT frontend could not start on {Where}; MQTT ingest is unavailable", where);
                    _status.Set(ListenerName, ListenerStatus.State.Failed, $"{where}: {ex.Message}");
                    return;
                }

                _server = server;
                _status.Set(ListenerName, ListenerStatus.State.Running, where);
                _log.LogInformation("MQTT frontend listening on {Where}", where);

                try
                {
                    while (true)
                    {
                        // Cancellation surfaces as OperationCanceledException from the delay,
                        // which is the only way out of this loop. ReconcileAsync itself swallows
                        // every other exception.
                        await Task.Delay(ReconcileInterval, ct);
                        await ReconcileAsync(server);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Host is shutting down - the broker is stopped below.
                }

                // _server is cleared before StopAsync so SendAsync starts refusing while the
                // broker shuts down.
                _server = null;
                await server.StopAsync();
                _status.Set(ListenerName, ListenerStatus.State.Stopped, null);
                _log.LogInformation("MQTT frontend stopped");
            }
            finally
            {
                server.Dispose();
            }
        }
        finally
        {
            ownedCertificate?.Dispose();
        }
    }

    // ===== connection admission =====

    private async Task ValidateConnectionAsync(ValidatingConnectionEventArgs ctx)
    {
        var accepted = false;
        // The slot is counted before any check. Every path that does not end in Success gives it
        // back in the finally block, while an accepted connection keeps it until
        // ClientDisconnectedAsync releases it. Concurrent handshakes therefore can never all pass
        // the MaxClients check together.
        var active = Interlocked.Increment(ref _clients);
        try
        {
            // The over-limit path never reaches DecideConnectionAsync, so no lookup work is done
            // for a refused connection.
            if (active > MaxClients)
            {
                _log.LogWarning("MQTT: rejected {Client} from {Remote} — client limit ({Max}) reached",
                    ctx.ClientId, ctx.RemoteEndPoint, MaxClients);
                ctx.ReasonCode = MqttConnectReasonCode.ServerBusy;
                return;
            }

            ctx.ReasonCode = await DecideConnectionAsync(ctx);
            accepted = ctx.ReasonCode == MqttConnectReasonCode.Success;
        }
        catch (Exception ex)
        {
            // Log it, refuse, and let the client retry.
            _log.LogError(ex, "MQTT: validating the connection of {Client} failed", ctx.ClientId);
            ctx.ReasonCode = MqttConnectReasonCode.ServerUnavailable;
        }
        finally
        {
            if (!accepted)
                Interlocked.Decrement(ref _clients);
        }
    }

    private async Task<MqttConnectReasonCode> DecideConnectionAsync(ValidatingConnectionEventArgs ctx)
    {
        // Reserved clientId for server-originated injected messages - never a device name.
        if (string.Equals(ctx.ClientId, ServerClientId, StringComparison.OrdinalIgnoreCase))
            return MqttConnectReasonCode.ClientIdentifierNotValid;

        // The credential is a token GUID in the user name; the password is not consulted.
        if (!Guid.TryParse(ctx.UserName, out var token))
        {
            _log.LogDebug("MQTT: rejected {Client} — username is not a valid token GUID", ctx.ClientId);
            return MqttConnectReasonCode.BadUserNameOrPassword;
        }

        using var scope = _scopes.CreateScope();
        var data = scope.ServiceProvider.GetRequiredService<SensorDataService>();
        var sensor = await data.GetSensorByTokenAsync(token);

        // The token is looked up as a sensor first, then as a person.
        var person = sensor == null ? await data.GetPersonByTokenAsync(token) : null;
        if (sensor == null && person == null)
        {
            _log.LogDebug("MQTT: rejected {Client} — token not found", ctx.ClientId);
            return MqttConnectReasonCode.BadUserNameOrPassword;
        }

        var session = new Session(token, sensor?.Id, IngestSource.IpOf(ctx.RemoteEndPoint));
        // A reconnect with the same token replaces the held entry with the new Session. A
        // different token leaves the held entry in place, so the returned value is not the new
        // session and the check below refuses the connection.
        var firstHere = _sessions.AddOrUpdate(ctx.ClientId, session,
            (_, held) => held.Token == token ? session : held);
        if (!ReferenceEquals(firstHere, session))
        {
            // Another connection already holds this client id with a different token: MQTTnet
            // keys its session bookkeeping by client id, so letting this one in would attribute
            // the other connection's messages to this token. Refuse. The entry that stays is
            // the other connection's own, so it needs no removal here.
            _log.LogWarning("MQTT: rejected {Client} from {Remote} — the client id is in use by a connection with another token",
                ctx.ClientId, ctx.RemoteEndPoint);
            return MqttConnectReasonCode.ClientIdentifierNotValid;
        }

        // The token and Session are stored in the MQTTnet session items. The publish, subscribe
        // and disconnect handlers read them from there instead of looking the client id up in
        // _sessions.
        ctx.SessionItems[TokenSessionKey] = token;
        ctx.SessionItems[SessionKey] = session;
        _log.LogDebug("MQTT: {Client} authenticated as {Kind} {Id}",
            ctx.ClientId, sensor != null ? "sensor" : "person", sensor?.Id ?? person!.Id);
        return MqttConnectReasonCode.Success;
    }

    /// <summary>
    /// Drops session entries of clients the broker no longer knows and resets the client count
    /// to the broker's live clients plus recently accepted entries not yet listed there.
    /// </summary>
    private async Task ReconcileAsync(MqttServer server)
    {
        try
        {
            var clients = await server.GetClientsAsync();
            var current = clients.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);

            // Entries accepted within the last half reconcile interval (30 s) are spared and
            // still counted. Removal is conditioned on the exact reference, so an entry that
            // was removed or replaced concurrently is left alone.
            var graceBoundary = Environment.TickCount64 - ReconcileInterval.TotalMilliseconds / 2;
            var sweptCount = 0;
            foreach (var (id, held) in _sessions)
            {
                if (current.Contains(id))
                    continue;
                if (held.AcceptedAt > graceBoundary)
                {
                    sweptCount++;
                    continue;
                }
                // The key-value overload removes the entry only if the current value is still this
                // same Session reference.
                if (_sessions.TryRemove(new KeyValuePair<string, Session>(id, held)))
                    _log.LogDebug("MQTT: dropped the session entry of {Client}, which is no longer connected", id);
            }

            // Spared entries are added to the count so a connection still in its handshake keeps
            // its slot. Dropping them would let the limit be exceeded by up to the number of
            // in-flight handshakes.
            var actual = current.Count + sweptCount;
            var before = Interlocked.Exchange(ref _clients, actual);
            if (before != actual)
                _log.LogDebug("MQTT: client count corrected from {Before} to {Actual}", before, actual);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "MQTT: comparing the client count with the broker failed");
        }
    }

    // ===== disconnect / subscription bookkeeping =====

    private Task ClientDisconnectedAsync(ClientDisconnectedEventArgs ctx)
    {
        // Decrement, but never below zero; the reconcile pass may exchange the count at any
        // moment, hence the compare-exchange loop.
        int active;
        // If the count is already 0, the loop exits without writing, so a disconnect arriving
        // right after the reconcile pass reset the count cannot push it negative.
        do
        {
            active = Volatile.Read(ref _clients);
        } while (active > 0 && Interlocked.CompareExchange(ref _clients, active - 1, active) != active);

        if (ctx.SessionItems?[SessionKey] is Session session)
        {
            // Removal only happens if the entry is this exact Session. A same-token reconnect may
            // already have replaced the entry under this client id, and that newer session must
            // survive the old connection's disconnect.
            _sessions.TryRemove(new KeyValuePair<string, Session>(ctx.ClientId, session));
        }

        return Task.CompletedTask;
    }

    private Task InterceptSubscriptionAsync(InterceptingSubscriptionEventArgs ctx)
    {
        // Only a sensor session may subscribe, and only to the command topic of one of its
        // own sibling outputs.
        var topic = ctx.TopicFilter.Topic ?? "";
        if (ctx.SessionItems?[SessionKey] is Session { SensorId: { } self } session
            && AuthorizeCommandTopic(self, topic) is { } target)
        {
            session.Topics[topic] = target;
            _log.LogDebug("MQTT: {Client} receives commands for output {SensorId} on {Topic}", ctx.ClientId, target, topic);
            return Task.CompletedTask;
        }

        ctx.Response.ReasonCode = MqttSubscribeReasonCode.NotAuthorized;
        _log.LogDebug("MQTT: {Client} may not subscribe to {Topic}", ctx.ClientId, topic);
        return Task.CompletedTask;
    }

    private Task InterceptUnsubscriptionAsync(InterceptingUnsubscriptionEventArgs ctx)
    {
        if (ctx.SessionItems?[SessionKey] is Session session && ctx.Topic is { } topic)
            session.Topics.TryRemove(topic, out _);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The sensor id of the sibling output whose command topic this is, or null. Empty topics,
    /// wildcard filters and $-topics are never granted.
    /// </summary>
    internal int? AuthorizeCommandTopic(int self, string topic)
    {
        // A filter containing '+' or '#' could match the command topics of outputs that are not
        // siblings. '$' topics belong to the broker. Only exact topic strings are compared against
        // sibling command topics.
        if (topic.Length == 0 || topic.Contains('+') || topic.Contains('#') || topic.StartsWith('$'))
            return null;

        foreach (var sibling in _sensors.Siblings(self))
        {
            var output = sibling.ResolvedOutput;
            if (output is not null && MqttCommandCodec.CommandTopic(sibling.Id, output) == topic)
                return sibling.Id;
        }

        return null;
    }

    /// <summary>
    /// Delivers only messages addressed to an output (the target user property) and only to
    /// connections that were granted that output.
    /// </summary>
    private Task InterceptEnqueueAsync(InterceptingClientApplicationMessageEnqueueEventArgs ctx)
    {
        var targetProperty = ctx.ApplicationMessage.UserProperties?
            .FirstOrDefault(p => p.Name == TargetProperty);
        var targetText = targetProperty is null ? null : Encoding.UTF8.GetString(targetProperty.ValueBuffer.Span);

        // NumberStyles.None accepts plain digits only, with no sign, whitespace or separators. A
        // message without the property, or with an unparsable value, is never enqueued. Device
        // publishes are already kept from delivery by ProcessPublish, so in practice only injected
        // commands can pass this check.
        ctx.AcceptEnqueue = targetText != null
            && int.TryParse(targetText, NumberStyles.None, CultureInfo.InvariantCulture, out var sensorId)
            && _sessions.TryGetValue(ctx.ReceiverClientId, out var receiver)
            && receiver.Receives(sensorId);

        return Task.CompletedTask;
    }

    public async Task<TransportResult> SendAsync(OutboundCommand cmd, CancellationToken ct)
    {
        var server = _server;
        if (server is null)
            return TransportResult.Failed("The MQTT broker is not running.");

        var sensorId = cmd.Sensor.Id;
        // Nothing is encoded or injected while no connection holds the output's command topic.
        // This check is done before encoding so the caller receives a failure instead of a message
        // that InterceptEnqueueAsync would drop anyway.
        if (!_sessions.Values.Any(s => s.Receives(sensorId)))
            return TransportResult.Failed($"The device is not connected (nothing subscribed to {MqttCommandCodec.CommandTopic(sensorId, cmd.Output)}).");

        var topic = MqttCommandCodec.CommandTopic(sensorId, cmd.Output);

        var messages = MqttCommandCodec.Encode(cmd);

        var first = messages[0];
        await InjectAsync(server, topic, first.Item1, first.Item2, sensorId, cmd.ExpiresAt, ct);

        // Follow-up messages are published after their own delay, fire-and-forget; the command
        // is never blocked on them.
        foreach (var (payload, contentType, delayMs) in messages.Skip(1))
        {
            // Follow-ups run after SendAsync has returned and ignore the caller's token. They look
            // up _server again at send time, so they are skipped if the broker has stopped in the
            // meantime, and each one carries its own 30 s expiry instead of the command's.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delayMs, CancellationToken.None);
                    if (_server is { } live)
                        await InjectAsync(live, topic, payload, contentType, sensorId, DateTime.UtcNow.AddSeconds(30), CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "MQTT: follow-up message for output {SensorId} failed", sensorId);
                }
            }, CancellationToken.None);
        }

        return TransportResult.Sent(cmd.Output.Mqtt.Format == MqttPayloadFormat.Plain);
    }

    /// <summary>
    /// Publishes a server-originated command message, addressed to the output through the
    /// target user property and marked as injected so publish ingest skips it.
    /// </summary>
    private static Task InjectAsync(MqttServer server, string topic, byte[] payload, string? contentType,
        int sensorId, DateTime expiresAt, CancellationToken ct)
    {
        // The clamp runs on the double, before the cast to uint. An expiry already in the past
        // becomes 1 s instead of wrapping around, 10 minutes ahead becomes 600, and two hours
        // ahead is capped at 3600.
        var expirySeconds = (uint)Math.Clamp((expiresAt - DateTime.UtcNow).TotalSeconds, 1, 3600);
        var builder = new MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(payload)
            .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
            .WithRetainFlag(false)
            // A session-buffered command must not reach the device after it has expired.
            .WithMessageExpiryInterval(expirySeconds)
            .WithUserProperty(TargetProperty,
                new ReadOnlyMemory<byte>(Encoding.UTF8.GetBytes(sensorId.ToString(CultureInfo.InvariantCulture))));

        if (contentType != null)
            builder = builder.WithContentType(contentType);

        return server.InjectApplicationMessage(
            new InjectedMqttApplicationMessage(builder.Build())
            {
                SenderClientId = ServerClientId,
                CustomSessionItems = new Hashtable { [InjectedKey] = true }
            }, ct);
    }

    // ===== publish ingest =====

    private async Task HandlePublishAsync(InterceptingPublishEventArgs ctx)
    {
        // This check must come before ProcessPublish is cleared. Injected commands have to keep
        // their normal delivery path, otherwise InterceptEnqueueAsync would never see them and no
        // device would receive commands.
        if (ctx.SessionItems?[InjectedKey] is true)
            return; // our own command message - never ingest it

        // No broker-side delivery path for device publishes, always.
        ctx.ProcessPublish = false;

        if (ctx.SessionItems?[TokenSessionKey] is not Guid token)
        {
            _log.LogDebug("MQTT: no token in session for {Client}, dropping", ctx.ClientId);
            return;
        }

        // Shared rate limiter, the same as the other listeners use; the client sees the refusal.
        if (!_limiter.TryAcquire(token, out var tenantId))
        {
            ctx.Response.ReasonCode = MqttPubAckReasonCode.QuotaExceeded;
            ctx.Response.ReasonString = "Rate limit exceeded";
            var acquiredTenant = tenantId;
            if (acquiredTenant is int flooded && _limiter.ShouldLog(flooded))
                _log.LogWarning("MQTT: ingest rate limit of tenant {TenantId} ({Limit}/s) reached — messages from {Client} are dropped",
                    flooded, _limiter.PerSecond, ctx.ClientId);
            return;
        }

        var topic = ctx.ApplicationMessage.Topic ?? "";
        var accumulated = ctx.ApplicationMessage.Payload;
        if (accumulated.Length > MaxPayloadBytes)
        {
            _log.LogWarning("MQTT: payload from {Client} exceeds size limit ({Bytes} bytes), disconnecting",
                ctx.ClientId, accumulated.Length);
            ctx.CloseConnection = true;
            return;
        }
        // The payload is copied into one array because the parsers and ingest calls take byte[].
        // This happens after the size check, so a copy never exceeds MaxPayloadBytes.
        var payload = accumulated.ToArray();
        var contentType = ctx.ApplicationMessage.ContentType;

        if (payload.Length == 0)
            return; // empty messages carry nothing a device reports; ignore silently

        var sender = ctx.SessionItems?[SessionKey] as Session;
        var remoteIp = sender?.RemoteIp ?? "";

        try
        {
            // Output topics are tried first, and only for sensor sessions. A person session, or a
            // topic that is not a sibling output topic, falls through to PayloadParser.
            if (sender is { SensorId: { } self }
                && await TryHandleOutputTopicAsync(self, topic, payload, ctx.ClientId, remoteIp))
            {
                return;
            }

            var parsed = PayloadParser.Parse(payload, contentType);
            var source = new IngestSource("MQTT", remoteIp, topic, "", parsed.RawBody, ctx.ClientId);

            using var scope = _scopes.CreateScope();
            var ingestion = scope.ServiceProvider.GetRequiredService<EventIngestionService>();

            switch (parsed.Kind)
            {
                case ParsedPayloadKind.SensorReading:
                    await HandleSensorAsync(token, parsed, source, ingestion, ctx.ClientId);
                    break;

                case ParsedPayloadKind.PersonEvent:
                    await HandlePersonAsync(token, parsed.EventType!, parsed.Latitude,
                        parsed.Longitude, parsed.DeviceInfo, parsed.ImageBytes, source, ingestion, ctx.ClientId);
                    break;

                case ParsedPayloadKind.CameraImage:
                    await HandleImageAsync(token, parsed.ImageBytes!, source, ingestion, ctx.ClientId);
                    break;

                default:
                    // Anything else is stored raw.
                    var stored = await ingestion.IngestRawAsync(token, parsed.RawBody, source);
                    if (!stored)
                        _log.LogWarning("MQTT/raw [{Topic}]: token not matched for {Client}", topic, ctx.ClientId);
                    else
                        _log.LogDebug("MQTT/raw [{Topic}]: stored as UnknownEvent for {Client}", topic, ctx.ClientId);
                    break;
            }
        }
        catch (Exception ex)
        {
            // One bad message must never take the process down.
            _log.LogError(ex, "MQTT [{Topic}]: unhandled error from {Client}", topic, ctx.ClientId);
        }
    }

    /// <summary>
    /// Handles publishes on the output topics of the device's own siblings: command topics
    /// (ignored), ack topics and state topics. True when the topic was one of those.
    /// </summary>
    private async Task<bool> TryHandleOutputTopicAsync(int self, string topic, byte[] payload, string clientId, string remoteIp)
    {
        int sensorId;
        MqttCommandCodec.TopicKind kind;

        if (MqttCommandCodec.TryParseTopic(topic, out var parsedId, out var parsedKind))
        {
            sensorId = parsedId;
            kind = parsedKind;
            // Returning true for a parsed output topic of a non-sibling keeps the payload out of
            // raw ingest, so it is dropped rather than stored as an UnknownEvent.
            if (!_sensors.Siblings(self).Any(s => s.Id == sensorId))
            {
                _log.LogWarning("MQTT: {Client} (sensor {Self}) may not publish to {Topic}", clientId, self, topic);
                return true;
            }
        }
        else
        {
            // State topics are configured per output and cannot be parsed from the topic text, so
            // they are matched by exact string against each sibling's StateTopic.
            var stateOwner = _sensors.Siblings(self).FirstOrDefault(s =>
                s.ResolvedOutput is { } output && output.Mqtt.StateTopic == topic);
            // Returning false means the topic is neither a sibling's parsed output topic nor a
            // configured state topic, and the caller ingests the payload as ordinary device data.
            if (stateOwner is null)
                return false;

            sensorId = stateOwner.Id;
            kind = MqttCommandCodec.TopicKind.State;
        }

        switch (kind)
        {
            case MqttCommandCodec.TopicKind.Set:
                _log.LogDebug("MQTT: {Client} published to a command topic ({Topic}); ignored", clientId, topic);
                return true;

            case MqttCommandCodec.TopicKind.Ack:
                var ack = MqttCommandCodec.ParseAck(payload);
                if (ack is null)
                {
                    _log.LogDebug("MQTT: unreadable acknowledgement from {Client} on {Topic}", clientId, topic);
                    return true;
                }
                if (!await _tracker.OnAckAsync(ack.Id, sensorId, ack.Ok, ack.Message))
                    _log.LogDebug("MQTT: acknowledgement for unknown command {Id} from {Client}", ack.Id, clientId);
                return true;

            default:
                // The id from the topic must still resolve to an output in the cache, because a
                // sibling can lose its output configuration between publishes.
                if (_sensors.GetById(sensorId) is not { ResolvedOutput: { } output } entry)
                {
                    _log.LogDebug("MQTT: state for {SensorId}, which is not an output; ignored", sensorId);
                    return true;
                }

                var report = OutputStateParser.Parse(entry.Type, output, payload);
                if (report is null)
                {
                    _log.LogDebug("MQTT: unreadable state for output {SensorId} from {Client}", sensorId, clientId);
                    return true;
                }

                using (var scope = _scopes.CreateScope())
                {
                    await scope.ServiceProvider.GetRequiredService<EventIngestionService>()
                        .IngestStateAsync(sensorId, report, new IngestSource("MQTT", remoteIp, topic, "", Encoding.UTF8.GetString(payload), clientId));
                }
                return true;
        }
    }

    private async Task HandleSensorAsync(Guid token, ParsedPayload parsed, IngestSource source,
        EventIngestionService ingestion, string clientId)
    {
        // A SensorReading is expected to carry a value. NaN and infinities are filtered out here
        // before anything is stored.
        var value = parsed.Value!.Value;
        if (!double.IsFinite(value))
        {
            _log.LogDebug("MQTT/sensor: non-finite value from {Client} ignored", clientId);
            return;
        }

        var result = await ingestion.IngestSensorAsync(token, value, source,
            imageBytes: parsed.ImageBytes, eventCode: parsed.EventCode, unit: parsed.Unit);
        if (result is null)
            _log.LogWarning("MQTT/sensor: unknown token from {Client}", clientId);
        else if (!result.Success)
            _log.LogWarning("MQTT/sensor: rejected ({Error}) for {Client}", result.Error, clientId);
        else
            _log.LogDebug("MQTT/sensor: value={Value} stored for sensor {Id}", value, result.SensorId);
    }

    private async Task HandlePersonAsync(Guid token, string eventType, double? lat, double? lng,
        string? deviceInfo, byte[]? imageBytes, IngestSource source, EventIngestionService ingestion, string clientId)
    {
        var result = await ingestion.IngestPersonAsync(token, eventType, lat, lng, deviceInfo, source, imageBytes);
        if (result is null)
            _log.LogWarning("MQTT/person: unknown token from {Client}", clientId);
        else if (!result.Success)
            _log.LogWarning("MQTT/person: rejected ({Error}) for {Client}", result.Error, clientId);
        else
            _log.LogDebug("MQTT/person: {EventType} stored for person {Id}", eventType, result.PersonId);
    }

    private async Task HandleImageAsync(Guid token, byte[] imageBytes, IngestSource source,
        EventIngestionService ingestion, string clientId)
    {
        var result = await ingestion.IngestImageAsync(token, imageBytes, source);
        if (result is null)
            _log.LogWarning("MQTT/image: unknown token from {Client}", clientId);
        else if (!result.Success)
            _log.LogWarning("MQTT/image: rejected ({Error}) for {Client}", result.Error, clientId);
        else
            _log.LogDebug("MQTT/image: {W}x{H} stored for sensor {Id}", result.Width, result.Height, result.SensorId);
    }
}
