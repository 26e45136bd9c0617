using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Cyrerix.Frontends;
using Cyrerix.Models;
using Cyrerix.Services.Clips;
using Cyrerix.Services.Detection;
using Cyrerix.Services.Devices;
using Serilog.Context;

namespace Cyrerix.Services;

public class EventIngestionService
{
    private SensorDataService             _data;
    private SensorUpdateService           _sensorUpdates;
    private PersonUpdateService           _personUpdates;
    private EventNormalizationService     _normalizer;
    private RuleEvaluationEngine          _ruleEngine;
    private SensorCache                   _sensorCache;
    private WriteBuffer                   _writeBuffer;
    private OutputStateStore              _outputStates;
    private CommandTracker                _commandTracker;
    private IConfiguration                _config;
    private ILogger<EventIngestionService> _logger;
    private IDetectionPipeline?           _detection;
    private IClipRecorder?                _clips;
    private IOptions<ClipsOptions>?       _clipOptions;
    private SensorLimitTracker?           _limits;

    public const int MaxDeviceInfoLength = 1024;
    public const int MaxEventTypeLength = 64;
    public const int MaxUnitLength = 32;
    public const int MaxClientLength = 256;
    public const int MaxEndpointLength = 512;
    public const int MaxHeadersLength = 16 * 1024;

    /// <summary>
    /// Default for `RawRequests:MaxBodyBytes`, the cap on stored raw bodies.
    /// </summary>
    public const int DefaultMaxBodyBytes = 65536;

    public EventIngestionService(
        SensorDataService data,
        SensorUpdateService sensorUpdate,
        PersonUpdateService personUpdate,
        EventNormalizationService normalizer,
        RuleEvaluationEngine ruleEngine,
        SensorCache sensorCache,
        WriteBuffer writeBuffer,
        OutputStateStore outputStates,
        CommandTracker commandTracker,
        IConfiguration config,
        ILogger<EventIngestionService> logger,
        IDetectionPipeline? detection = null,
        IClipRecorder? clips = null,
        IOptions<ClipsOptions>? clipOptions = null,
        SensorLimitTracker? limits = null)
    {
        this._data = data;
        this._sensorUpdates = sensorUpdate;
        this._personUpdates = personUpdate;
        this._normalizer = normalizer;
        this._ruleEngine = ruleEngine;
        this._sensorCache = sensorCache;
        this._writeBuffer = writeBuffer;
        this._outputStates = outputStates;
        this._commandTracker = commandTracker;
        this._config = config;
        this._logger = logger;
        this._detection = detection;
        this._clips = clips;
        this._clipOptions = clipOptions;
        this._limits = limits;
    }

    /// <summary>Effective stored-body cap: the configured value never goes below <see cref="MaxDeviceInfoLength"/>.</summary>
    private int MaxBodyBytes
        => Math.Max(
            MaxDeviceInfoLength,
            _config.GetValue<int>("RawRequests:MaxBodyBytes", DefaultMaxBodyBytes));

    /// <summary>
    /// Caps a body to <paramref name="maxBytes"/> bytes, cutting at a character
    /// boundary (so a multi-byte character is never split) and noting the
    /// truncation. The cut happens while counting, not after encoding the whole
    /// thing — a 10 MB body must not be copied and re-encoded once just to discard
    /// most of it. Checks the byte size first, so a body at or under the cap is
    /// returned as-is.
    /// </summary>
    internal static string CapBody(string? body, int maxBytes)
    {
        // Null and empty both become "", so the stored body is never null after capping.
        if (string.IsNullOrEmpty(body))
            return "";
        // A body of fewer than maxBytes/3 chars cannot exceed the cap even in the
        // worst case (3 bytes per char, BMP), so skip the encoding altogether.
        if (body.Length <= maxBytes / 3)
            return body;
        // Past the length shortcut the exact byte count decides: a long pure-ASCII body under the
        // cap still comes back unchanged.
        var length = System.Text.Encoding.UTF8.GetByteCount(body);
        if (length <= maxBytes)
            return body;

        // The marker reports the full UTF-8 size of the body as received, not the size kept.
        var marker = $"…[truncated: {length} bytes received]";
        // The marker's own bytes come out of the cap. With a cap below the marker size the budget
        // clamps to 0 and only the marker is returned, which can then exceed maxBytes.
        var budget = Math.Max(0, maxBytes - System.Text.Encoding.UTF8.GetByteCount(marker));

        var bytes = 0;
        var cut = 0;
        while (cut < body.Length)
        {
            var pair = char.IsHighSurrogate(body[cut]) && cut + 1 < body.Length
                       && char.IsLowSurrogate(body[cut + 1]);
            // Bytes per UTF-16 unit as UTF-8 encodes it: a surrogate pair is 4 bytes and counts as
            // two chars; below 0x80 is 1 byte, below 0x800 is 2, otherwise 3. A lone surrogate is
            // counted as 3, the size of its replacement character.
            var characterBytes = pair ? 4 : body[cut] < 0x80 ? 1 : body[cut] < 0x800 ? 2 : 3;
            // Stops before the first character that would overrun the budget, so the kept prefix
            // plus the marker stays within maxBytes whenever the marker itself fits.
            if (bytes + characterBytes > budget)
                break;
            bytes += characterBytes;
            cut += pair ? 2 : 1;
        }

        // The cut index always falls on a character boundary, so the span never ends between the
        // halves of a surrogate pair.
        return string.Concat(body.AsSpan(0, cut), marker);
    }

    /// <summary>
    /// Cuts by UTF-16 length, not bytes, and can split a surrogate pair. Null passes through
    /// unchanged.
    /// </summary>
    private static string? Cut(string? text, int max)
        => text is not null && text.Length > max ? text[..max] : text;

    private IngestSource Bounded(IngestSource source)
        => source with
        {
            Body     = CapBody(source.Body, MaxBodyBytes),
            Client   = Cut(source.Client, MaxClientLength),
            Endpoint = Cut(source.Endpoint, MaxEndpointLength) ?? "",
            Headers  = Cut(source.Headers, MaxHeadersLength) ?? "",
        };

    /// <summary>
    /// Analog values are rounded to 4 decimal places before being stored, so float
    /// noise from the measuring device (12.840000000031) never reaches a database
    /// row or a change comparison.
    /// </summary>
    internal static double RoundAnalog(double value)
        => double.IsFinite(value) ? Math.Round(value, 4, MidpointRounding.AwayFromZero) : value;

    /// <summary>
    /// Records the powered state an output device reports about itself.
    /// Only re-reported attributes change; the rest stays as it was.
    /// </summary>
    public async Task<SensorIngestResult?> IngestStateAsync(
        int sensorId, OutputStateReport report, IngestSource source)
    {
        // Unknown ids return null, not an error result. Callers have to tell the two apart.
        var cached = _sensorCache.GetById(sensorId);
        if (cached is null)
            return null;

        // Only sensors with a resolved output accept state reports. The value in this result is
        // report.Value, or 0.
        if (cached.ResolvedOutput is null)
            return new SensorIngestResult(cached.Id, cached.Name,
                report.Value ?? 0, DateTime.UtcNow, SensorIngestError.WrongSensorType);

        source = Bounded(source);

        using var _ = LogContext.PushProperty("SensorId", cached.Id);
        using var __ = LogContext.PushProperty("TenantId", cached.TenantId);

        var now = DateTime.UtcNow;

        // The reported attributes are merged into the stored ones.
        var state = await _outputStates.GetAsync(cached.Id);
        // Works on a copy so the cached state is not changed before the comparison further down.
        // Each reported node is cloned too, because a JsonNode can have only one parent.
        var attributes = (JsonObject)state.Attributes.DeepClone();
        foreach (var (key, node) in report.Attributes)
            attributes[key] = node?.DeepClone();
        // A report that doesn't re-send "assumed" drops the stored flag. A report that sends it
        // keeps the reported value.
        if (!report.Attributes.ContainsKey("assumed"))
            attributes.Remove("assumed");   // an outcome settles an assumption

        var value = report.Value;
        if (cached.Type is SensorType.Switch or SensorType.Light)
        {
            // The level alone sets the value, unless the merged state says the output is off, in
            // which case the value is 0. An "off" that is already stored therefore wins over a
            // reported level.
            if (value is null && report.Attributes["level"] is JsonValue level)
                value = attributes["on"] is JsonValue on && !on.GetValue<bool>() ? 0 : level.GetValue<double>();
            // A bare "on" with no value and no level reuses the last positive value. Failing that
            // it uses the stored level, and failing that it uses 100.
            if (value is null && report.Attributes["on"] is JsonValue onNow && onNow.GetValue<bool>())
                value = state.Value is > 0 ? state.Value : (attributes["level"] is JsonValue last && last.GetValue<double>() > 0 ? last.GetValue<double>() : 100);

            if (value is { } level2)
            {
                // "on" follows the value: 0 turns it off. "level" is kept at its last positive
                // value while the output is off, so switching back on can restore it.
                attributes["on"] = level2 > 0;
                if (level2 > 0) attributes["level"] = level2;
            }
        }

        // Without a usable value the stored one stays. The comparison below then sees no value
        // change, and only the attributes can trigger an event.
        value ??= state.Value;

        // Analog value rounded
        if (value is { } c0) value = RoundAnalog(c0);

        // level inside attributes is rounded the same way
        if (attributes["level"] is JsonValue jv && jv.TryGetValue<double>(out var f))
            attributes["level"] = RoundAnalog(f);

        // Compared after rounding on both paths: 12.84000003 against a stored 12.84 counts as
        // unchanged.
        var valueChanged = value != state.Value;
        var attrsChanged = !JsonNode.DeepEquals(attributes, state.Attributes);

        // The in-memory state is updated before any database write, so it holds even if the writes
        // below fail.
        _outputStates.Set(cached.Id, new OutputStateStore.State(value, attributes, now));

        // Direct write: a device report is not a configuration change.
        try
        {
            // A failed attribute write is only logged. The reading, the event and the raw log
            // still go ahead.
            if (attrsChanged)
                await _data.UpdateOutputStateAsync(cached.Id, attributes.ToJsonString(), now);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Storing the state of output {SensorId} failed", cached.Id);
        }

        var readingId = 0;
        if (value is { } v)
        {
            // Only a changed value adds a reading row. A repeated value only refreshes the status
            // through the write buffer.
            if (valueChanged)
            {
                readingId = await _data.AddReadingAsync(cached.Id, v, cached.MonitorUptime);
                await _data.SetCurrentValueNowAsync(cached.Id, v, now);
            }
            else
            {
                // Unchanged outcome: only the sensor status is refreshed.
                _writeBuffer.EnqueueSensorStatus(cached.Id, v, cached.MonitorUptime);
            }
        }

        // Told on every report, changed or not, and before the rules run, so CausedByRule below
        // sees this outcome.
        await _commandTracker.OnStateAsync(cached.Id, value);

        // No change means no event and no rule run.
        int? eventId = null;
        if (valueChanged || attrsChanged)
        {
            var normalized = _normalizer.NormalizeFromSensor(new Sensor
            {
                Id = cached.Id,
                Token = cached.Token,
                Name = cached.Name,
                Type = cached.Type,
                SiteId = cached.SiteId,
                Unit = cached.Unit,
                Site = cached.SiteId is { } sid
                    ? new Site { Id = sid, TenantId = cached.TenantId } : null,
            }, value ?? 0, readingId, source);
            normalized.TenantId = cached.TenantId;
            // The normalizer was given 0 in place of a missing value. This clears it again so the
            // event doesn't show a false 0.
            if (value is null)
                normalized.NumericValue = null;
            if (!string.IsNullOrEmpty(report.EventCode)
                && SensorMeta.IsValidEventCode(cached.Type, report.EventCode))
            {
                var (nature, severity) = NatureAndSeverityForCode(report.EventCode);
                normalized.EventType = report.EventCode;
                normalized.Nature    = nature;
                normalized.Severity  = severity;
            }
            await StoreNormalizedEventSafeAsync(normalized);
            if (normalized.Id > 0)
                eventId = normalized.Id;

            await EvaluateRulesSafeAsync(new EvaluationContext(
                cached.Type, value, cached.Name, cached.Unit,
                now, cached.TenantId, cached.SiteId, SensorId: cached.Id,
                NormalizedEventId: eventId,
                Nature: normalized.Nature, EventType: normalized.EventType,
                Category: normalized.Category, EventSeverity: normalized.Severity,
                ReadingId: readingId > 0 ? readingId : null,
                CausedByRuleId: _commandTracker.CausedByRule(cached.Id)), $"output {cached.Id}");

            await _sensorUpdates.NotifyAsync(cached.TenantId, cached.Id);
        }

        // Every report, changed or not, lands in the protocol log.
        StoreRawRequestSafe(
            source, now,
            readingId: readingId > 0 ? readingId : null,
            normalizedEventId: eventId);

        // A null value is returned as 0, the same as in the wrong-type result above.
        return new SensorIngestResult(cached.Id, cached.Name, value ?? 0, now, null);
    }

    // --- Sensor → NormalizedEvent, via DTO (not live EF Sensor) ---
    public async Task<SensorIngestResult?> IngestSensorAsync(Guid token, double value,
        IngestSource source, byte[]? imageBytes = null, string? eventCode = null,
        string? unit = null, CancellationToken ct = default)
    {
        // Measurements are rounded to 4 decimals before anything else sees them.
        value = RoundAnalog(value);
        var cached = _sensorCache.GetByToken(token);
        if (cached is null)
        {
            // The lookup by token is only used to know whether the sensor exists. The entry itself
            // is taken from the cache again afterwards. A sensor that exists but is still missing
            // from the cache returns null.
            var live = await _data.GetSensorByTokenAsync(token);      // miss → rebuild
            if (live is null) return null;
            cached = _sensorCache.GetByToken(token);
            if (cached is null) return null;
        }

        // Visual sensors do not accept plain value readings — they must be
        // handled as images.
        if (SensorMeta.IsVisual(cached.Type))
            return new SensorIngestResult(cached.Id, cached.Name, value, DateTime.UtcNow,
                SensorIngestError.WrongSensorType);

        // Length checks run on the raw arguments and reject the request; they don't truncate. The
        // value in the error result is already rounded.
        if (eventCode?.Length > MaxEventTypeLength)
            return new SensorIngestResult(cached.Id, cached.Name, value, DateTime.UtcNow,
                SensorIngestError.FieldTooLong,
                $"EventCode exceeds {MaxEventTypeLength}-character limit.");
        if (unit?.Length > MaxUnitLength)
            return new SensorIngestResult(cached.Id, cached.Name, value, DateTime.UtcNow,
                SensorIngestError.FieldTooLong,
                $"Unit exceeds {MaxUnitLength}-character limit.");

        // Bounded here, so the output path below gets an already capped source. The checks above
        // run before this step and hold for both paths.
        source = Bounded(source);

        // An output sensor's value is handled as a state report.
        if (cached.ResolvedOutput is not null)
        {
            // The event code goes along with the report. The unit override and any image are not
            // passed on this path.
            return await IngestStateAsync(cached.Id,
                new OutputStateReport(value,
                    new System.Text.Json.Nodes.JsonObject(),
                    eventCode),
                source);
        }

        using var _ = LogContext.PushProperty("SensorId", cached.Id);
        using var __ = LogContext.PushProperty("TenantId", cached.TenantId);

        var now = DateTime.UtcNow;

        // The reading is stored before the event, so the event can carry its id. A failing event
        // store never loses the reading.
        var readingId = await _data.AddReadingAsync(cached.Id, value, cached.MonitorUptime, unit: unit);

        var normalized = _normalizer.NormalizeFromSensor(new Sensor
            {
                Id = cached.Id, Token = cached.Token, Name = cached.Name, Type = cached.Type,
                SiteId = cached.SiteId, PersonId = cached.PersonId,
                Unit = unit ?? cached.Unit,
                Site = cached.SiteId is { } sid ? new Site { Id = sid, TenantId = cached.TenantId } : null,
            },
            value, readingId, source);
        normalized.TenantId = cached.TenantId;

        // Runs before the event-code override below, so a valid explicit event code replaces a
        // limit classification on the same reading.
        ApplyLimits(cached, normalized, value, unit);

        if (!string.IsNullOrEmpty(eventCode) && SensorMeta.IsValidEventCode(cached.Type, eventCode))
        {
            var (nature, severity) = NatureAndSeverityForCode(eventCode);
            normalized.EventType = eventCode;
            normalized.Nature    = nature;
            normalized.Severity  = severity;
        }
        await StoreNormalizedEventSafeAsync(normalized);

        await EvaluateRulesSafeAsync(new EvaluationContext(
            cached.Type, value, cached.Name, unit ?? cached.Unit,
            now, cached.TenantId, cached.SiteId, SensorId: cached.Id,
            Nature: normalized.Nature, EventType: normalized.EventType,
            Category: normalized.Category, EventSeverity: normalized.Severity,
            NormalizedEventId: normalized.Id > 0 ? normalized.Id : null,
            ReadingId: readingId), $"sensor {cached.Id}");

        // The snapshot is stored after the rules have run, so rules never wait on image encoding.
        // Its failures are logged inside StoreSnapshotAsync and never fail the reading.
        if (imageBytes is { Length: > 0 })
            await StoreSnapshotAsync(cached.Id, imageBytes, ct);

        await _sensorUpdates.NotifyAsync(cached.TenantId, cached.Id);

        StoreRawRequestSafe(source, now, readingId: readingId,
            normalizedEventId: normalized.Id);

        return new SensorIngestResult(cached.Id, cached.Name, value, now, null);
    }

    private async Task EvaluateRulesSafeAsync(EvaluationContext ctx, string what)
    {
        try { await _ruleEngine.EvaluateAsync(ctx); }
        catch (Exception ex)
        {
            // A failing rule engine run must not cost us the stored reading,
            // image or notification: the event is already stored, only
            // automation is affected.
            _logger.LogError(ex, "Rule evaluation failed for {What}; the event itself was stored", what);
        }
    }

    private async Task StoreNormalizedEventSafeAsync(NormalizedEvent ev)
    {
        try { await _data.StoreNormalizedEventAsync(ev); }
        catch (Exception ex)
        {
            // The reading it is about is already stored: losing the event row
            // must not cost the caller the reading too.
            _logger.LogError(ex, "Storing the normalized event failed for sensor {SensorId}; the reading itself was stored", ev.SensorId);
        }
    }

    /// <summary>
    /// Sheds a digital limit trio onto the event: edge fields and the
    /// upgraded nature (exceeded cases → alarm). Transition-only semantics
    /// live in SensorLimitTracker; this just translates.
    /// </summary>
    private void ApplyLimits(SensorCache.Entry sensor, NormalizedEvent ev, double value, string? unitOverride)
    {
        if (_limits is null || !SensorMeta.SupportsLimits(sensor.Type)) return;

        if (sensor.HighLimit is null && sensor.LowLimit is null)
        {
            // Still observed: if limits are declared later, the edge logic
            // has state to compare the first observation to.
            _limits.Observe(sensor.Id, value, null, null, 0);
            return;
        }
        // Captured before the reset below. An incoming alarm severity stronger than Medium, such
        // as High or Critical, is kept as the ceiling for a later exceed.
        var prior = ev.Nature is EventNature.Alarm ? ev.Severity : EventSeverity.Medium;
        // On a limited sensor, any classification from the normalizer is reset to a plain reading
        // first. Only a limit edge can raise it again.
        if (ev.EventType != "SensorReading")
        {
            ev.EventType = "SensorReading";
            ev.Nature    = EventNature.Status;
            ev.Severity  = EventSeverity.Info;
        }

        // A reading in a different unit is not compared against the limits. Matching ignores case.
        if (!string.IsNullOrEmpty(unitOverride)
            && !string.Equals(unitOverride, sensor.Unit, StringComparison.OrdinalIgnoreCase))
            return;

        var change = _limits.Observe(sensor.Id, value, sensor.HighLimit, sensor.LowLimit,
            sensor.LimitHysteresis ?? 0);

        if (change.Kind is LimitChangeKind.None)
            return; // same side (or first observation inside): no edge

        // Any transition is a limit event — back to normal included.
        ev.EventType = "ThresholdExceeded";
        ev.LimitValue     = change.Limit;
        ev.LimitDirection = change.DirectionName;

        if (change.Kind is LimitChangeKind.Exceeded)
        {
            ev.Nature   = EventNature.Alarm;
            // The lower of prior and Medium by enum order. Given how prior is set, the result is
            // Medium unless the incoming event was an alarm with a severity ranked below Medium.
            ev.Severity = prior < EventSeverity.Medium ? prior : EventSeverity.Medium;
        }
        else // Returned: still a threshold event, but back to normal
        {
            ev.Nature   = EventNature.Restore;
            ev.Severity = EventSeverity.Info;
        }
    }

    /// <summary>
    /// Default nature+severity for specific event codes. Safe code → Info + Restore.
    /// Warning-level codes → Medium + Alarm. Critical codes → High/Critical + Alarm.
    /// </summary>
    private static (EventNature Nature, EventSeverity Severity) NatureAndSeverityForCode(string code) => code switch
    {
        // Fire codes → Critical + Alarm
        "FireAlarm" or "SmokeDetected" or "FlameDetected" or
        "HeatDetected" or "FireVerified" or "CODetected"
          => (EventNature.Alarm, EventSeverity.Critical),
        // Security/medical codes → High + Alarm
        "BurglaryAlarm" or "AudiblePanic" or "MedicalAlarm" or "FallDetected" or
        "AccessDenied" or "GlassBreak" or "FenceDisturbance" or "BurglaryVerified" or
        "TamperAlarm" or "DuressAlarm" or "SilentPanic" or "GasDetected" or
        "DoorForcedOpen" or "ManDown"
          => (EventNature.Alarm, EventSeverity.High),
        // Warning level → Medium + Alarm
        "WaterLeak" or "WaterFlow" or "FloodDetected" or "InfraredTrip" or
        "DoorHeldOpen" or "MotionDetected" or "ObjectDetected" or "LowTemp" or
        "VibrationDetected" or "ThresholdExceeded" or "SprinklerActivated" or "HighTemp"
          => (EventNature.Alarm, EventSeverity.Medium),
        // A transition to `clear` is back to normal by definition.
        "ObjectCleared" => (EventNature.Restore, EventSeverity.Info),
        // Fault codes → Trouble
        "ZoneFault" or "SelfTestFail" or "MainsFailure" or "LowBattery" or "CommFailure"
          => (EventNature.Trouble, EventSeverity.Medium),
        "MainsRestored" or "CommRestored" or "BatteryRestored"
          => (EventNature.Restore, EventSeverity.Info),
        "RequestToExit" or "ValidAccess"
          => (EventNature.Status, EventSeverity.Info),
        // Unknown/unmapped codes → Info + Status
        _ => (EventNature.Status, EventSeverity.Info)
    };

    // --- Person/tablet event ---
    public async Task<PersonIngestResult?> IngestPersonAsync(Guid token, string eventTypeStr,
        double? lat, double? lng, string? deviceInfo, IngestSource source,
        byte[]? imageBytes = null)
    {
        var person = await _data.GetPersonByTokenAsync(token);
        if (person is null) return null;

        // The error result carries only the first 64 characters of the event type, so the result
        // never echoes an over-long value.
        if (eventTypeStr.Length > MaxEventTypeLength)
            return new PersonIngestResult(person.Id, person.Name,
                eventTypeStr[..MaxEventTypeLength], lat, lng, DateTime.UtcNow,
                PersonIngestError.FieldTooLong,
                $"EventType exceeds {MaxEventTypeLength}-character limit.");
        if (deviceInfo?.Length > MaxDeviceInfoLength)
            return new PersonIngestResult(person.Id, person.Name,
                eventTypeStr, lat, lng, DateTime.UtcNow,
                PersonIngestError.FieldTooLong,
                $"DeviceInfo exceeds {MaxDeviceInfoLength}-character limit.");

        source = Bounded(source);

        // The length checks come before the pulse check, so an over-long field is reported even
        // for a person with pulses off.
        if (!person.PulseEnabled)
            return new PersonIngestResult(person.Id, person.Name, eventTypeStr, lat, lng,
                DateTime.UtcNow, PersonIngestError.PulseDisabled);

        // Case-insensitive. Any name or number that Enum.TryParse accepts for PersonEventType
        // passes this check.
        if (!Enum.TryParse<PersonEventType>(eventTypeStr, ignoreCase: true, out var eventType))
            return new PersonIngestResult(person.Id, person.Name, eventTypeStr, lat, lng,
                DateTime.UtcNow, PersonIngestError.UnknownEventType);

        using var _p = LogContext.PushProperty("PersonId", person.Id);
        using var _pt = LogContext.PushProperty("TenantId", person.TenantId);

        var now = DateTime.UtcNow;

        if (!string.IsNullOrEmpty(deviceInfo))
        {
            // Written only on a change, so repeated check-ins from the same device don't update
            // the person row every time.
            if (person.LastDeviceInfo != deviceInfo)
            {
                person.LastDeviceInfo = deviceInfo;
                await _data.UpdatePersonAsync(person);
            }
        }

        var reading = await _data.AddPersonEventAsync(person.Id, eventType, lat, lng);

        // A reading whose SensorId is 0 or less counts as having no reading id. The same test is
        // repeated for the rules and the raw log.
        var normalized = _normalizer.NormalizeFromPerson(person, eventType, lat, lng, reading.SensorId > 0 ? reading.Id : 0, source);
        normalized.TenantId = person.TenantId;
        await StoreNormalizedEventSafeAsync(normalized);

        await EvaluateRulesSafeAsync(new EvaluationContext(
            SensorType.PulseTracker,
            null, person.Name, string.Empty, now, person.TenantId, null,
            PersonId: person.Id, PersonName: person.Name,
            Latitude: lat, Longitude: lng,
            Nature: normalized.Nature, EventType: normalized.EventType,
            Category: normalized.Category, EventSeverity: normalized.Severity,
            NormalizedEventId: normalized.Id > 0 ? normalized.Id : null,
            ReadingId: reading.SensorId > 0 ? reading.Id : null,
            Kind: EvaluationKind.PersonEvent
        ), $"person {person.Id}");

        await _personUpdates.NotifyAsync(person.TenantId, person.Id);

        StoreRawRequestSafe(
            source, now, readingId: reading.SensorId > 0 ? reading.Id : null,
            normalizedEventId: normalized.Id > 0 ? normalized.Id : null);

        // Returns the parsed enum name, so the casing can differ from what was sent.
        return new PersonIngestResult(person.Id, person.Name, eventType.ToString(), lat, lng, now, null);
    }

    // --- Camera image ---
    public async Task<ImageIngestResult?> IngestImageAsync(Guid token, byte[] imageBytes,
        IngestSource source, CancellationToken ct = default)
    {
        // Capped before the lookup, but an unknown token returns null without logging anything.
        source = Bounded(source);

        var cached = _sensorCache.GetByToken(token);
        if (cached is null)
        {
            var live = await _data.GetSensorByTokenAsync(token);      // miss → rebuild
            if (live is null) return null;
            cached = _sensorCache.GetByToken(token);
            if (cached is null) return null;
        }

        var now = DateTime.UtcNow;

        if (!SensorMeta.IsVisual(cached.Type))
            return new ImageIngestResult(cached.Id, cached.Name, 0, 0, now,
                ImageIngestError.NotVisualSensor);

        // Hard 10 MB limit on the upload before decoding. StoreSnapshotAsync applies the same
        // limit.
        if (imageBytes.Length > 10 * 1024 * 1024)
            return new ImageIngestResult(cached.Id, cached.Name, 0, 0, now,
                ImageIngestError.TooLarge, $"Maximum size is {10} MB.");

        using var _ = LogContext.PushProperty("SensorId", cached.Id);
        using var __ = LogContext.PushProperty("TenantId", cached.TenantId);

        byte[] jpegBytes;
        int width, height;
        try
        {
            (jpegBytes, width, height) = await ImageHelper
                .ResizeAndEncodeAsync(imageBytes, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("Ingestion: invalid image for sensor {Id} via {Protocol}: {Msg}",
                cached.Id, source.Protocol, ex.Message);
            return new ImageIngestResult(cached.Id, cached.Name, 0, 0, now,
                ImageIngestError.InvalidImage, ex.Message);
        }

        var imageId = await _data.AddCameraImageAsync(cached.Id, jpegBytes, "image/jpeg", width, height);

        var sensorForNorm = new Sensor
        {
            Id = cached.Id, Token = cached.Token, Name = cached.Name, Type = cached.Type,
            SiteId = cached.SiteId,
            Site = cached.SiteId is { } sid ? new Site { Id = sid, TenantId = cached.TenantId } : null,
        };

        var normalized = _normalizer.NormalizeFromCameraImage(sensorForNorm, imageId, source);
        normalized.TenantId = cached.TenantId;
        await StoreNormalizedEventSafeAsync(normalized);

        await EvaluateRulesSafeAsync(new EvaluationContext(
            cached.Type, 1.0, cached.Name, string.Empty,
            now, cached.TenantId, cached.SiteId, SensorId: cached.Id,
            Nature: normalized.Nature, EventType: normalized.EventType,
            Category: normalized.Category, EventSeverity: normalized.Severity,
            NormalizedEventId: normalized.Id > 0 ? normalized.Id : null,
            Kind: EvaluationKind.CameraImage
        ), $"camera {cached.Id}");

        await _sensorUpdates.NotifyAsync(cached.TenantId, cached.Id);

        StoreRawRequestSafe(source, now, imageId: imageId,
            normalizedEventId: normalized.Id > 0 ? normalized.Id : null);

        // Object detection continues outside the request: this returns once
        // the event and rules are down, never waits for the runtime.
        if (cached.Detection is { Enabled: true } && _detection is not null)
        {
            try
            {
                _detection.OfferPushed(cached, jpegBytes, width, height, now, imageId, source.RemoteIp);
            }
            catch (Exception ex)
            {
                // A failing detection offer must never cost us the stored
                // image or its event/rules.
                _logger.LogWarning(ex, "Offering image {ImageId} of sensor {Id} to object detection failed",
                    imageId, cached.Id);
            }
        }

        _logger.LogDebug("Ingestion: image {W}x{H} stored for sensor {Id} via {Protocol}",
            width, height, cached.Id, source.Protocol);

        return new ImageIngestResult(cached.Id, cached.Name, width, height,
            now, null);
    }

    // --- Detection runtime persist path ---
    //
    // A detection result, stored like any normalized event and then run
    // through the rules with all detected objects.
    public async Task<int?> IngestDetectionAsync(
        SensorCache.Entry sensor,
        DetectionEventPayload payload,
        IngestSource source)
    {
        using var _ = LogContext.PushProperty("SensorId", sensor.Id);
        using var __ = LogContext.PushProperty("TenantId", sensor.TenantId);

        var now = DateTime.UtcNow;

        var cam = new Sensor
        {
            Id = sensor.Id, Token = sensor.Token, Name = sensor.Name,
            Type = sensor.Type, SiteId = sensor.SiteId,
            Site = sensor.SiteId is { } csid
                ? new Site { Id = csid, TenantId = sensor.TenantId } : null,
        };

        var normalized = _normalizer.NormalizeFromDetection(cam, payload, source);
        normalized.TenantId = sensor.TenantId;

        // Ask the clip recorder to reserve a clip *before* the event is stored,
        // so the event row itself references it. A storage problem never costs
        // the stored event and its rules.
        if (_clips is not null)
        {
            // Without configured options, the defaults from a new ClipsOptions apply.
            var clipOpts = _clipOptions?.Value ?? new ClipsOptions();
            var clipReq = ClipPolicy.ForDetection(sensor, payload, clipOpts, now);
            if (clipReq is not null)
            {
                // The id is set on the event before it is stored, so the stored row points at the
                // clip. A failure leaves the field unset.
                try { normalized.CameraClipId = await _clips.RequestAsync(clipReq); }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Reserving a video clip for camera {Id} failed; the event is stored without one", sensor.Id);
                }
            }
        }

        await StoreNormalizedEventSafeAsync(normalized);

        // An id of 0 or less, which is what a failed store leaves, turns into null for the rules
        // and for the return value.
        var eventId = normalized.Id > 0 ? normalized.Id : (int?)null;

        // Rules see the detected objects themselves.
        await EvaluateRulesSafeAsync(new EvaluationContext(
            sensor.Type, normalized.NumericValue ?? 0, sensor.Name, string.Empty,
            now, sensor.TenantId, sensor.SiteId, SensorId: sensor.Id,
            Nature: normalized.Nature,
            EventType: normalized.EventType,
            Category: normalized.Category,
            EventSeverity: normalized.Severity,
            NormalizedEventId: eventId,
            Kind: EvaluationKind.Detection,
            Detections: payload.ToDetectedObjects()
        ), $"detection on camera {sensor.Id}");

        await _sensorUpdates.NotifyAsync(sensor.TenantId, sensor.Id);

        StoreRawRequestSafe(source, now,
            normalizedEventId: eventId);

        _logger.LogDebug("Detection: {EventType} [{Groups}] on camera {Id} ({RanOn})",
            normalized.EventType, string.Join(", ", payload.Groups), sensor.Id, payload.RanOn);

        return eventId;
    }

    // --- Raw / unknown device ---
    public async Task<bool> IngestRawAsync(Guid token, string? rawBody, IngestSource source)
    {
        source = Bounded(source);
        // The body is capped on its own, separately from the source body, because it goes into the
        // event payload.
        rawBody = CapBody(rawBody, MaxBodyBytes);

        var sensor = await _data.GetSensorByTokenAsync(token);
        // A sensor without a site takes its tenant from its cache entry (a person's sensor). With no
        // known tenant (0, or the entry already gone) the token is tried as a person's below.
        if (sensor is not null
            && (sensor.Site?.TenantId ?? _sensorCache.GetById(sensor.Id)?.TenantId) is int tenantId and not 0)
        {
            // Unlike the typed paths, this store is not wrapped. A failure throws to the caller
            // and skips the raw log and the notification.
            var normalized = _normalizer.NormalizeUnknown(rawBody, source, tenantId, sensorId: sensor.Id);
            normalized.SourceName = sensor.Name;
            normalized.SiteName   = sensor.Site?.Name;
            normalized.Zone       = sensor.Site?.Name;
            await _data.StoreNormalizedEventAsync(normalized);
            StoreRawRequestSafe(source, normalized.Timestamp,
                normalizedEventId: normalized.Id);
            await _sensorUpdates.NotifyAsync(tenantId, sensor.Id);
            return true;
        }

        // The token is checked against sensors first and then against persons. A token that
        // matches neither returns false and logs nothing.
        var person = await _data.GetPersonByTokenAsync(token);
        if (person is not null)
        {
            var ev = _normalizer.NormalizeUnknown(rawBody, source, person.TenantId, personId: person.Id);
            ev.SourceName = person.Name;
            await _data.StoreNormalizedEventAsync(ev);
            StoreRawRequestSafe(source, ev.Timestamp,
                normalizedEventId: ev.Id);
            await _personUpdates.NotifyAsync(person.TenantId, person.Id);
            return true;
        }

        return false;
    }

    // --- Alarm panels ---
    //
    // SIA/Contact ID from an alarm panel: the panel is resolved by its token;
    // an unmapped zone falls back onto the panel itself, so reception is not
    // blocked by missing zone setup.

    public async Task<IResult> IngestSiaEventAsync(
        Guid panelToken, string raw, IngestSource source,
        CancellationToken ct = default)
    {
        var panel = await _data.GetAlarmPanelByTokenAsync(panelToken);
        if (panel is null)
            return Results.NotFound("Unknown panel token");

        var parsed = SiaParser.Parse(raw);
        if (parsed is null)
        {
            _logger.LogWarning("SIA ingestion: could not parse message for panel {Token} ({Length} characters)", LogRedaction.Token(panelToken),
                raw.Length);
            return Results.BadRequest("Could not parse SIA DC-03 message");
        }

        return await ProcessSiaEventAsync(panel, parsed, "HTTP", source, ct);
    }

    public async Task<IResult> IngestContactIdEventAsync(
        Guid panelToken, string raw, IngestSource source,
        CancellationToken ct = default)
    {
        var panel = await _data.GetAlarmPanelByTokenAsync(panelToken);
        if (panel is null)
            return Results.NotFound("Unknown panel token");

        var parsed = ContactIdParser.Parse(raw);
        if (parsed is null)
        {
            _logger.LogWarning("CID ingestion: could not parse message for panel {Token} ({Length} characters)", LogRedaction.Token(panelToken),
                raw.Length);
            return Results.BadRequest("Could not parse Contact ID message");
        }

        return await ProcessCidEventAsync(panel, parsed, "HTTP", source, ct);
    }

    /// <summary>Process a pre-parsed SIA event (used by both HTTP and alarm hardware listeners).</summary>
    public async Task<IResult> ProcessSiaEventAsync(
        AlarmPanel panel, SiaParsedEvent parsed, string transport, IngestSource source,
        CancellationToken ct = default)
    {
        // Storage comes first so that the event id is known. The rules then run on the stored
        // record.
        var record = await StoreSiaEventAsync(panel, parsed, transport, source);
        await EvaluatePanelEventAsync(record);
        return Results.Ok();
    }

    public async Task<IResult> ProcessCidEventAsync(
        AlarmPanel panel, CidParsedEvent parsed, string transport, IngestSource source,
        CancellationToken ct = default)
    {
        var record = await StoreCidEventAsync(panel, parsed, transport, source);
        await EvaluatePanelEventAsync(record);
        return Results.Ok();
    }

    /// <summary>Persist a SIA event: raw row, normalized event, panel state. No rule evaluation — callers should use EvaluatePanelEventAsync() after this.</summary>
    public async Task<PanelEventRecord> StoreSiaEventAsync(
        AlarmPanel panel, SiaParsedEvent parsed, string transport, IngestSource source)
    {
        source = Bounded(source);

        // An unknown SIA code still produces an event, classified as Unknown/UnknownEvent, Status,
        // Info.
        AlarmCodeMap.Sia.TryGetValue(parsed.EventCode, out var siaEntry);
        var d   = siaEntry?.Domain   ?? EventDomain.Unknown;
        var cat = siaEntry?.Category ?? "Unknown";
        var et  = siaEntry?.EventType ?? "UnknownEvent";
        var nat = siaEntry?.Nature   ?? EventNature.Status;
        var sev = siaEntry?.Severity ?? EventSeverity.Info;
        bool isVerified = siaEntry?.IsVerifiedAlarm ?? false;

        // An unmapped zone gives a null zone, and the event falls back onto the panel itself.
        var zone = panel.Zones.FirstOrDefault(z => z.ZoneNumber == parsed.Zone);
        var ev   = BuildPanelEvent(panel, zone, parsed.Zone, parsed.Partition,
                       d, cat, et, nat, sev, isVerified,
                       protocol: $"SIA/{transport}", raw: parsed.RawMessage);
        ev.SiaCode = parsed.EventCode;
        await _data.StoreNormalizedEventAsync(ev);
        StoreRawRequestSafe(source, ev.Timestamp,
            normalizedEventId: ev.Id);

        await StorePanelStateAsync(panel, ev, "SIA", parsed.EventCode, parsed.Partition,
            parsed.Zone, d, et, nat, sev);

        _logger.LogDebug("SIA {Code} zone={Zone} partition={Part} panel={Panel} → {Domain}/{Nature}{Verified}",
            parsed.EventCode, parsed.Zone, parsed.Partition, panel.Name, d, nat,
            isVerified ? " [VERIFIED]" : "");

        return new PanelEventRecord(panel, zone, parsed.Zone, d, cat, et, nat, sev, isVerified, ev.Id);
    }

    /// <summary>Persist a Contact ID event: raw row, normalized event, panel state. No rule evaluation — callers should use EvaluatePanelEventAsync() after this.</summary>
    public async Task<PanelEventRecord> StoreCidEventAsync(
        AlarmPanel panel, CidParsedEvent parsed, string transport, IngestSource source)
    {
        source = Bounded(source);

        AlarmCodeMap.ContactId.TryGetValue(parsed.Code, out var cidEntry);
        var d   = cidEntry?.Domain   ?? EventDomain.Unknown;
        var cat = cidEntry?.Category ?? "Unknown";
        var et  = cidEntry?.EventType ?? "UnknownEvent";
        var sev = cidEntry?.Severity ?? EventSeverity.Info;
        // In Contact ID the nature comes from the qualifier, not from the code map: 3 means
        // Restore, 6 means Status, and any other value means Alarm.
        var nat = parsed.Qualifier switch { 3 => EventNature.Restore, 6 => EventNature.Status, _ => EventNature.Alarm };
        // Verified only when the mapped code says so and the event is an actual alarm, so a
        // restore of a verified code is not verified.
        bool isVerified = cidEntry?.IsVerifiedAlarm == true && nat == EventNature.Alarm;

        var zone = panel.Zones.FirstOrDefault(z => z.ZoneNumber == parsed.Zone);
        var ev   = BuildPanelEvent(panel, zone, parsed.Zone, parsed.Partition,
                       d, cat, et, nat, sev, isVerified,
                       protocol: $"ContactID/{transport}", raw: parsed.RawMessage);
        ev.ContactIdCode        = parsed.Code;
        ev.AlarmQualifier       = ContactIdParser.QualifierLabel(parsed.Qualifier);
        await _data.StoreNormalizedEventAsync(ev);
        StoreRawRequestSafe(source, ev.Timestamp,
            normalizedEventId: ev.Id);

        await StorePanelStateAsync(panel, ev, "ContactID", parsed.Code.ToString(),
            parsed.Partition, parsed.Zone, d, et, nat, sev);

        _logger.LogDebug("CID {Code} Q={Q} zone={Zone} partition={Part} panel={Panel} → {Domain}/{Nature}{Verified}",
            parsed.Code, parsed.Qualifier, parsed.Zone, parsed.Partition, panel.Name, d, nat,
            isVerified ? " [VERIFIED]" : "");

        return new PanelEventRecord(panel, zone, parsed.Zone, d, cat, et, nat, sev, isVerified, ev.Id);
    }

    /// <summary>Construct a generic event from an alarm panel zone, anonymous falls back to panel; used for both SIA and Contact ID.</summary>
    private static NormalizedEvent BuildPanelEvent(
        AlarmPanel panel, AlarmPanelZone? zone, int zoneNumber, int? partition,
        EventDomain domain, string category, string eventType,
        EventNature nature, EventSeverity severity, bool isVerified,
        string protocol, string raw)
    {
        var now = DateTime.UtcNow;
        return new()
        {
            Timestamp       = now,
            ReceivedAt      = now,
            Domain          = domain.ToString(),
            Category        = category,
            EventType       = eventType,
            Nature          = nature,
            Severity        = severity,
            Protocol        = protocol,
            Partition       = partition,
            ZoneNumber      = zoneNumber,
            PanelId         = panel.Id,
            SensorId        = zone?.SensorId,   // null for anonymous (unmapped) zones: stored on the panel, zone number preserved in ZoneNumber
            SourceName      = zone?.ZoneName ?? $"Zone {zoneNumber}",
            SiteName        = panel.Site?.Name,
            Zone            = panel.Site?.Name,
            SiteId          = panel.SiteId,
            DeviceId        = panel.Token.ToString(),
            RawPayload      = raw,
            TenantId        = panel.TenantId,
            IsVerifiedAlarm = isVerified,
        };
    }

    /// <summary>Upsert SensorState, touch LastSeen. Extracted so both alarm entry points can reuse it.</summary>
    private async Task StorePanelStateAsync(
        AlarmPanel panel, NormalizedEvent ev,
        string protocol, string code, int? partition, int zoneNumber,
        EventDomain domain, string eventType, EventNature nature, EventSeverity severity)
    {
        await _data.UpsertSensorStateAsync(new SensorState
        {
            PanelId                 = panel.Id,
            Partition               = partition,
            ZoneNumber              = zoneNumber,
            Protocol                = protocol,
            AlarmCode               = code,
            Domain                  = domain,
            EventType               = eventType,
            Severity                = severity,
            IsActive                = nature == EventNature.Alarm,
            ActiveSince             = nature == EventNature.Alarm ? ev.Timestamp : DateTime.MinValue,
            RestoredAt              = nature == EventNature.Restore  ? ev.Timestamp : null,
            AlarmNormalizedEventId  = nature == EventNature.Alarm   ? ev.Id        : null,
            RestoreNormalizedEventId = nature == EventNature.Restore ? ev.Id        : null,
            TenantId                = panel.TenantId,
            SiteId                  = panel.SiteId,
        });

        // The panel object the caller passed in is updated too, so callers see the new LastSeen
        // and status without reloading it.
        panel.LastSeen = ev.Timestamp;
        panel.Status   = SensorStatus.Online;
        await _data.MarkAlarmPanelSeenAsync(panel.Id, panel.LastSeen);
    }

    // Rule evaluation for NormalizedEvents derived from alarm panels: the
    // mapped zone sensor is resolved through the SensorCache (none for
    // anonymous zones).
    public async Task EvaluatePanelEventAsync(PanelEventRecord r)
    {
        var zoneSensor = r.Zone?.SensorId is { } sid ? _sensorCache.GetById(sid) : null;

        await EvaluateRulesSafeAsync(new EvaluationContext(
            zoneSensor?.Type ?? SensorType.Unknown,
            r.Nature == EventNature.Alarm ? 1 : 0,
            r.Zone?.ZoneName ?? zoneSensor?.Name ?? $"{r.Panel.Name} zone {r.ZoneNumber}",
            zoneSensor?.Unit ?? "",
            DateTime.UtcNow, r.Panel.TenantId, r.Panel.SiteId,
            SensorId: zoneSensor?.Id, PanelId: r.Panel.Id,
            EventDomain: r.Domain.ToString(), Nature: r.Nature, EventType: r.EventType,
            Category: r.Category, EventSeverity: r.Severity,
            NormalizedEventId: r.NormalizedEventId,
            Kind: EvaluationKind.PanelEvent,
            ZoneNumber: r.ZoneNumber, IsVerifiedAlarm: r.IsVerified
        ), $"panel {r.Panel.Id} zone {r.ZoneNumber}");

        // Anonymous zones notify under the negated panel id, so they can't collide with a positive
        // sensor id.
        await _sensorUpdates.NotifyAsync(r.Panel.TenantId, r.Zone?.SensorId ?? -r.Panel.Id);
    }

    private async Task StoreSnapshotAsync(int sensorId, byte[] imageBytes, CancellationToken ct = default)
    {
        if (imageBytes.Length > 10 * 1024 * 1024)
        {
            _logger.LogWarning("Ingestion: snapshot for sensor {Id} exceeds size limit ({Bytes} bytes), discarding", sensorId,
                imageBytes.Length);
            return;
        }
        try
        {
            var (jpegBytes, width, height) = await ImageHelper
                .ResizeAndEncodeAsync(imageBytes, ct);

            await _data.AddCameraImageAsync(sensorId, jpegBytes, "image/jpeg", width, height);
            _logger.LogDebug("Ingestion: snapshot {W}×{H} stored alongside reading for sensor {Id}", width, height, sensorId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ingestion: failed to process snapshot for sensor {Id}", sensorId);
        }
    }

    // The protocol log: every entry point lands with its protocol, remote IP,
    // carried client, endpoint, headers and the raw body as received.
    private void StoreRawRequestSafe(IngestSource source,
        DateTime timestamp, int? readingId = null, int? imageId = null,
        int? normalizedEventId = null)
    {
        // Logging raw requests is on unless it is turned off in configuration.
        if (!_config.GetValue<bool>("RawRequests:Enabled", true))
            return;

        _writeBuffer.EnqueueRawRequest(new RawRequest
        {
            Timestamp     = timestamp,
            RemoteIp      = source.RemoteIp,
            Client        = source.Client,
            Method        = source.Protocol,
            Path          = source.Endpoint,
            Headers       = source.Headers,
            Body          = source.Body,
            SensorReadingId   = readingId,
            CameraImageId     = imageId,
            NormalizedEventId = normalizedEventId is > 0 ? normalizedEventId : null,
        });
    }

    private void StoreNormalizedEventSafe(NormalizedEvent ev) => _writeBuffer.EnqueueNormalizedEvent(ev);

    /// <summary>Carries the alarm panel domain context into rule evaluation.</summary>
    public sealed record PanelEventRecord(
        AlarmPanel         Panel,
        AlarmPanelZone?    Zone,
        int                ZoneNumber,
        EventDomain        Domain,
        string             Category,
        string             EventType,
        EventNature        Nature,
        EventSeverity      Severity,
        bool               IsVerified,
        int                NormalizedEventId);
}
