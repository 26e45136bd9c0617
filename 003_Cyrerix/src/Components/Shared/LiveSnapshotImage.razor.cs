using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Services;
using Cyrerix.Services.Detection;

namespace Cyrerix.Components.Shared;

/// <summary>
/// Live image view of a sensor: the raw snapshot by default, with the
/// latest confirmed detections drawn over it when the sensor analyses and a
/// recent result exists. The component subscribes to
/// <see cref="SnapshotUpdateService"/> and swaps to the freshly pushed image
/// (a new <c>?v=</c> URL, which also re-renders the overlay for that
/// sensor's latest analysed frame) with no per-sensor polling; failed loads
/// render a placeholder instead of a broken image. The <c>img</c> is wrapped
/// in a <see cref="DetectionOverlay"/> and carries the caller's style, class
/// and extra attributes.
/// </summary>
public class LiveSnapshotImage : ComponentBase, IDisposable
{
    [Inject] ILogger<LiveSnapshotImage> Log { get; set; } = default!;
    [Inject] IDetectionStatus DetectionStatus { get; set; } = default!;
    [Inject] LatestDetectionCache Detections { get; set; } = default!;
    [Inject] SensorCache Sensors { get; set; } = default!;
    [Inject] SnapshotUpdateService SnapshotUpdates { get; set; } = default!;

    private long _version;
    private bool _failed;
    private int _tenantId;
    private int _boundSensorId;
    private DateTime _lastRefreshUtc;
    private LatestDetectionCache.Entry? _analysed;

    /// <summary>Id of the sensor whose fresh snapshot each refresh loads.</summary>
    [Parameter, EditorRequired] public int SensorId { get; set; }

    [Parameter] public string Alt { get; set; } = "Live camera snapshot";
    [Parameter] public string? Style { get; set; }
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// Draw the sensor's latest confirmed detections over the snapshot.
    /// Defaults to on; it only ever applies while the sensor has detection
    /// enabled and a recent analysed result cached.
    /// </summary>
    [Parameter] public bool ShowDetections { get; set; } = true;

    /// <summary>
    /// How the box overlay maps onto the snapshot. Defaults to
    /// <see cref="DetectionFit.Cover"/>, which also switches the overlay to
    /// its compact style.
    /// </summary>
    [Parameter] public DetectionFit Fit { get; set; } = DetectionFit.Cover;

    /// <summary>
    /// Seconds-level refresh throttle — a max-refresh-rate cap: snapshot
    /// pushes arriving within this window after the last refresh are
    /// ignored, so a fast or misconfigured sensor cannot drive unbounded
    /// <c>?v=</c> image decodes and overlay re-renders; 0 (the default)
    /// disables the cap.
    /// </summary>
    [Parameter] public int MinRefreshSeconds { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public Dictionary<string, object?>? Rest { get; set; }

    /// <summary>
    /// With an analysed frame the URL is keyed by its sequence, so the picture and the drawn boxes
    /// always come from the same frame.
    /// </summary>
    private string Src => _analysed is { } analysed
        ? $"/camera/{SensorId}/analysed.jpg?v={analysed.Sequence}"
        : $"/camera/{SensorId}/latest.jpg?v={_version}";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_failed)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", Style + "; background:var(--bg-raised); color:var(--text-muted);");
            builder.AddAttribute(2, "class", Class + " d-flex align-items-center justify-content-center");
            builder.AddAttribute(3, "title", "No snapshot yet");
            builder.AddAttribute(4, "role", "img");
            builder.AddAttribute(5, "aria-label", Alt);
            builder.AddMarkupContent(6, "<i class=\"bi bi-camera-video-off\" aria-hidden=\"true\"></i>");
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<DetectionOverlay>(7);
        builder.AddComponentParameter(8, "Items", _analysed?.Items);
        builder.AddComponentParameter(9, "Fit", Fit);
        builder.AddComponentParameter(10, "ImageWidth", _analysed?.Width ?? 0);
        builder.AddComponentParameter(11, "ImageHeight", _analysed?.Height ?? 0);
        builder.AddComponentParameter(12, "Compact", Fit == DetectionFit.Cover);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(image =>
        {
            image.OpenElement(14, "img");
            image.AddAttribute(15, "src", Src);
            image.AddAttribute(16, "alt", Alt);
            image.AddAttribute(17, "style", Style);
            image.AddAttribute(18, "class", Class);
            image.AddAttribute(19, "onerror", EventCallback.Factory.Create(this, OnError));
            image.AddMultipleAttributes(20, Rest);
            image.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        SnapshotUpdates.SnapshotUpdated += OnSnapshot;
    }

    protected override void OnParametersSet()
    {
        // Same sensor: only the overlay is recomputed, so parent re-renders never force an image
        // reload or clear a failed state.
        if (_boundSensorId == SensorId)
        {
            _analysed = CurrentAnalysed();
            return;
        }
        _boundSensorId = SensorId;
        // A sensor missing from the cache yields tenant 0, and pushes are then matched against 0.
        _tenantId = Sensors.GetById(SensorId)?.TenantId ?? 0;
        _failed = false;
        _analysed = CurrentAnalysed();
        // Force a reload for the (possibly new) sensor.
        _version++;
    }

    /// <summary>
    /// The sensor's cached analysed frame, when it would be worth showing:
    /// overlays are wanted, the sensor analyses, and the result is no older
    /// than three analysis intervals (and at least 30 seconds).
    /// </summary>
    private LatestDetectionCache.Entry? CurrentAnalysed()
    {
        // The age window is max(30 s, 3 × cadence); with a 20 s interval and a daemon effective
        // interval of 25 s, a frame up to 75 s old is still shown.
        if (!ShowDetections) return null;
        var detection = Sensors.GetById(SensorId)?.Detection;
        if (detection is not { Enabled: true }) return null;
        var entry = Detections.Get(SensorId);
        if (entry is null) return null;

        // A detection pass can run slower than the configured interval, so
        // liveness is judged against the daemon's own effective interval too.
        var cadence = Math.Max(
            detection.IntervalSeconds,
            DetectionStatus.ForSensor(SensorId)?.EffectiveIntervalSeconds ?? 0);
        var maxAge = TimeSpan.FromSeconds(Math.Max(
            30d, 3 * cadence));
        return DateTime.UtcNow - entry.CapturedUtc <= maxAge ? entry : null;
    }

    private async Task OnSnapshot(int tenantId, int sensorId)
    {
        // Pushes are broadcast for every sensor; both tenant and sensor must match before any work
        // is done.
        if (tenantId != _tenantId || sensorId != SensorId) return;
        var now = DateTime.UtcNow;
        // The throttle is measured from the last accepted refresh, not the last push, so steady
        // pushes faster than the cap refresh at most once per window.
        if (MinRefreshSeconds > 0 && (now - _lastRefreshUtc).TotalSeconds < MinRefreshSeconds)
            return;
        var analysed = CurrentAnalysed();
        // The analysed frame is unchanged (same frame URL), so skip
        // re-rendering the same frame twice.
        if (analysed is not null && analysed.Sequence == _analysed?.Sequence) return;
        // The timestamp is taken before dispatch, so a refresh lost to teardown still counts
        // against the throttle.
        _lastRefreshUtc = now;
        try
        {
            await InvokeAsync(() =>
            {
                _analysed = analysed;
                _version++; // new ?v= → <img> reloads the fresh snapshot
                // A new push clears the placeholder and retries the image, since the earlier
                // failure may have been a missing first snapshot.
                _failed = false;
                StateHasChanged();
            });
        }
        catch (ObjectDisposedException) { /* circuit already disposed */ }
        catch (InvalidOperationException ex)
        {
            // The renderer is disposed once the circuit tears down.
            Log.LogDebug(ex, "LiveSnapshotImage: refresh after circuit teardown");
        }
    }

    private void OnError()
    {
        // No explicit re-render is needed: the event callback re-renders the component after this
        // runs.
        _failed = true;
    }

    public void Dispose()
    {
        // The service outlives the component, so without unsubscribing it would keep this instance
        // alive and keep calling it.
        SnapshotUpdates.SnapshotUpdated -= OnSnapshot;
    }
}
