/*
 * Renders a video element and a status line for one sensor's live stream, then hands that element
 * to a JavaScript player after the first render. The `edgeCamInit` call passes the element id, a
 * path built from `SensorId` and a .NET object reference. Through that reference, script code
 * reports state strings back to `OnPlayerState`, which re-renders only when the parsed state
 * changes. `DisposeAsync` asks script to destroy the player only if initialisation was attempted,
 * then releases the reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Cyrerix.Components.Shared;

public class LiveCameraPlayer : ComponentBase, IAsyncDisposable
{
    [Inject] ILogger<LiveCameraPlayer> Log { get; set; } = default!;
    [Inject] IJSRuntime JS { get; set; } = default!;

    private bool _initDone;
    private LivePlayerState _state = LivePlayerState.Connecting;
    private DotNetObjectReference<LiveCameraPlayer>? _self;
    private string _videoId = string.Empty;

    [Parameter] public int SensorId { get; set; }

    [Parameter] public string Label { get; set; } = "Live camera video";

    [Parameter] public string OfflineText { get; set; } = "No signal: camera is offline or not connected";

    [Parameter] public string? Style { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var live = _state == LivePlayerState.Live;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "live-player");
        builder.AddAttribute(2, "style", Style);

        builder.OpenElement(3, "video");
        builder.AddAttribute(4, "id", _videoId);
        builder.AddAttribute(5, "class", "live-player-video");
        builder.AddAttribute(6, "autoplay");
        builder.AddAttribute(7, "muted");
        builder.AddAttribute(8, "playsinline");
        // A boolean attribute value makes Blazor emit `controls` when true and omit it when false,
        // so controls appear only in the Live state.
        builder.AddAttribute(9, "controls", live);
        builder.AddAttribute(10, "controlsList", "noplaybackrate nofullscreen noremoteplayback");
        builder.AddAttribute(11, "disablePictureInPicture");
        builder.AddAttribute(12, "aria-label", Label);
        builder.CloseElement();

        builder.AddMarkupContent(13, "\n\n    ");

        builder.OpenElement(14, "div");
        // When not live this yields a trailing space instead of a second class.
        builder.AddAttribute(15, "class", "live-player-status " + (live ? "is-live" : null));
        builder.AddAttribute(16, "role", "status");
        builder.AddAttribute(17, "aria-live", "polite");
        // Busy states show a spinner instead of an icon, and some states may have no icon at all.
        if (LivePlayerStatus.IsBusy(_state))
        {
            builder.AddMarkupContent(18, "<div class=\"spinner-border spinner-border-sm\" aria-hidden=\"true\"></div>");
        }
        else
        {
            var icon = LivePlayerStatus.Icon(_state);
            if (icon != null)
            {
                builder.OpenElement(19, "i");
                builder.AddAttribute(20, "class", "bi " + icon);
                builder.AddAttribute(21, "aria-hidden", "true");
                builder.CloseElement();
            }
        }
        builder.OpenElement(22, "span");
        builder.AddContent(23, LivePlayerStatus.Text(_state, OfflineText));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// `SensorId` 7 gives "live-7", the id used both by the rendered element and by the init and
    /// destroy calls.
    /// </summary>
    protected override void OnParametersSet() => _videoId = $"live-{SensorId}";

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _initDone) return;
        // Set before the call and kept even if the call fails, so `DisposeAsync` still attempts
        // `edgeCamDestroy`.
        _initDone = true;
        _self = DotNetObjectReference.Create(this);
        try
        {
            await JS.InvokeVoidAsync("edgeCamInit", _videoId, $"/stream-ws/{SensorId}", _self);
        }
        catch (JSDisconnectedException)
        {
            // Circuit torn down before init ran; nothing to report.
        }
        catch (JSException ex)
        {
            Log.LogWarning(ex, "edgeCamInit failed for sensor {SensorId}", SensorId);
            // A script error during init leaves the component showing the Unsupported state rather
            // than waiting forever.
            _state = LivePlayerState.Unsupported;
            StateHasChanged();
        }
    }

    [JSInvokable]
    public Task OnPlayerState(string state)
    {
        var parsed = LivePlayerStatus.Parse(state);
        // Duplicate reports are dropped without scheduling a render.
        if (parsed == _state) return Task.CompletedTask;
        _state = parsed;
        // The call comes in from script, so the render is dispatched through the component's
        // dispatcher.
        return InvokeAsync(StateHasChanged);
    }

    public async ValueTask DisposeAsync()
    {
        if (_initDone)
        {
            try
            {
                await JS.InvokeVoidAsync("edgeCamDestroy", _videoId);
            }
            catch (JSDisconnectedException) { /* circuit gone; nothing to tear down */ }
            catch (JSException ex) { Log.LogDebug(ex, "edgeCamDestroy failed"); }
        }
        // Released after the destroy attempt.
        _self?.Dispose();
    }
}
