using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Detection;
using ErrorEventArgs = Microsoft.AspNetCore.Components.Web.ErrorEventArgs;

namespace Cyrerix.Components.Shared;

/// <summary>A camera frame, optionally with detections drawn over it.</summary>
public class CameraSnapshot : ComponentBase
{
    [Inject] private ILogger<CameraSnapshot> Log { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private IDetectionStore DetectionStore { get; set; } = null!;
    [Inject] private TenantClock Clock { get; set; } = null!;
    [Inject] private SensorDataService DataService { get; set; } = null!;

    [Parameter] public int? SensorId { get; set; }
    [Parameter] public int? ImageId { get; set; }
    [Parameter] public string? Style { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public string? Alt { get; set; }

    /// <summary>
    /// Whether the looked-up detections are drawn over the picture. A no-op when the
    /// frame has none.
    /// </summary>
    [Parameter] public bool ShowDetections { get; set; } = true;

    /// <summary>
    /// Looks up the frame's detections, wraps the picture in the detection overlay and
    /// hands the result back through <see cref="OnDetections"/>. Off by default.
    /// </summary>
    [Parameter] public bool LoadDetections { get; set; }

    /// <summary>Smaller labels, for thumbnails.</summary>
    [Parameter] public bool CompactDetections { get; set; }

    /// <summary>Style for the overlay wrapper.</summary>
    [Parameter] public string? OverlayStyle { get; set; }

    /// <summary>Receives the frame's detections — null when there are none.</summary>
    [Parameter] public EventCallback<StoredDetections?> OnDetections { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public Dictionary<string, object>? Rest { get; set; }

    private string? _src;
    private string _alt = "Camera snapshot";
    private bool _loaded;
    private bool _failed;
    private int? _prevSensorId;
    private int? _prevImageId;
    private StoredDetections? _detections;
    private int _loadVersion;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // A broken image falls through to the no-snapshot placeholder rather than showing a broken
        // picture.
        if (_src != null && !_failed)
        {
            // With LoadDetections the picture is wrapped in the overlay even before detections
            // arrive; Items is null until then.
            if (LoadDetections)
            {
{
    __builder.OpenComponent<DetectionOverlay>(0);
    __builder.AddComponentParameter(1, "Items", _detections?.Items);
    __builder.AddComponentParameter(2, "Show", ShowDetections);
    __builder.AddComponentParameter(3, "Compact", CompactDetections);
    __builder.AddComponentParameter(4, "Style", OverlayStyle);
    __builder.AddAttribute(5, "ChildContent", (RenderFragment)((__builder2) => {
    __builder2.OpenElement(6, "img");
    __builder2.AddAttribute(7, "src", _src);
    __builder2.AddAttribute(8, "alt", Alt ?? _alt);
    __builder2.AddAttribute(9, "style", Style);
    __builder2.AddAttribute(10, "class", Class);
    __builder2.AddAttribute(11, "loading", "lazy");
    __builder2.AddAttribute(12, "decoding", "async");
    __builder2.AddAttribute(13, "onerror", EventCallback.Factory.Create<ErrorEventArgs>(this, OnImageError));
    __builder2.AddMultipleAttributes(14, Rest);
    __builder2.CloseElement();
}));
    __builder.CloseComponent();
}
                return;
            }

    __builder.OpenElement(15, "img");
    __builder.AddAttribute(16, "src", _src);
    __builder.AddAttribute(17, "alt", Alt ?? _alt);
    __builder.AddAttribute(18, "style", Style);
    __builder.AddAttribute(19, "class", Class);
    __builder.AddAttribute(20, "loading", "lazy");
    __builder.AddAttribute(21, "decoding", "async");
    __builder.AddAttribute(22, "onerror", EventCallback.Factory.Create<ErrorEventArgs>(this, OnImageError));
    __builder.AddMultipleAttributes(23, Rest);
    __builder.CloseElement();
            return;
        }

        if (!_loaded)
        {
                // A frame is on its way — no point flashing a warning while we wait.
                __builder.OpenElement(24, "div");
                // Style may be null; the leading semicolon keeps the appended background valid
                // either way.
                __builder.AddAttribute(25, "style", Style + "; background:var(--bg-raised);");
                __builder.AddAttribute(26, "class", Class + " d-flex align-items-center justify-content-center");
                __builder.AddMarkupContent(27, """
                    <div class="spinner-border spinner-border-sm text-muted" role="status"><span class="visually-hidden">Loading snapshot…</span></div>
                    """);
                __builder.CloseElement();
                return;
        }

            __builder.OpenElement(28, "div");
            __builder.AddAttribute(29, "style", Style + "; background:var(--bg-raised); color:var(--text-muted);");
            __builder.AddAttribute(30, "class", Class + " d-flex align-items-center justify-content-center");
            __builder.AddAttribute(31, "role", "img");
            __builder.AddAttribute(32, "aria-label", "No camera snapshot available");
                __builder.AddMarkupContent(33, """
                    <i class="bi bi-camera-video-off" aria-hidden="true"></i>
                    """);
            __builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Only a change of sensor or image starts a load; a change to any other parameter
        // re-renders with what is already loaded.
        if (SensorId == _prevSensorId && ImageId == _prevImageId) return; // other param changed, not us

        _prevSensorId = SensorId;
        _prevImageId = ImageId;

        // The awaits below yield, so a newer call can start before this one finishes.
        // Remember which call started last and stop after each await if a newer one
        // owns the fields now.
        var version = ++_loadVersion;

        _loaded = false;
        _failed = false;
        _src = null;
        _alt = "Camera snapshot";
        _detections = null;

        // The image the detections are looked up for.
        int? imageId = null;

        // An explicit image wins over the sensor, and no lookup is needed because its URL follows
        // from the id alone.
        if (ImageId != null)
        {
            imageId = ImageId.Value;
            _src = $"/camera/image/{ImageId.Value}";
            _loaded = true;
        }
        else if (SensorId != null)
        {
            var meta = await DataService.GetLatestCameraImageMetaAsync(SensorId.Value);
            if (version != _loadVersion) return;

            // Marked loaded even when no image exists, so the placeholder shows instead of an
            // endless spinner.
            _loaded = true;
            if (meta is not null)
            {
                imageId = meta.Id;
                _src = $"/camera/image/{meta.Id}";
                _alt = "Camera snapshot at " + DisplayHelpers.Timestamp(meta.Timestamp, Clock);
            }
        }

        // Without LoadDetections, OnDetections is never raised, not even with null.
        if (!LoadDetections) return;

        // Without an image there are no detections to look up.
        var detections = imageId is { } id ? await LookUpDetectionsAsync(id) : null;
        // A newer parameter set took over during the lookup, so this result is dropped and not
        // reported.
        if (version != _loadVersion) return;

        _detections = detections;
        // Raised with null as well, so the receiver can clear detections left from an earlier
        // frame.
        await OnDetections.InvokeAsync(detections);
    }

    private async Task<StoredDetections?> LookUpDetectionsAsync(int imageId)
    {
        try
        {
            var user = (await AuthState.GetAuthenticationStateAsync()).User;
            // With no readable tenant the lookup is skipped, so no detections are returned across
            // tenants.
            if (!int.TryParse(user.FindFirst("tenant_id")?.Value, out var tenantId)) return null;

            // The store reads synchronously; kept off the render thread.
            var all = await Task.Run(() =>
                DetectionStore.Get([imageId], tenantId));
            // A frame with no stored detections has no key in the result, which becomes null.
            return all.GetValueOrDefault(imageId);
        }
        catch (ObjectDisposedException) { return null; }
        catch (Exception ex) when (ex is LiteDB.LiteException or IOException or InvalidOperationException)
        {
            Log.LogWarning(ex, "Looking up the detections of camera image {ImageId} failed", imageId);
            return null;
        }
    }

    /// <summary>
    /// Set from the img error event and cleared only when the sensor or image changes.
    /// </summary>
    private void OnImageError() => _failed = true;
}
