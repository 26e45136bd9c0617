using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Clips;
using ErrorEventArgs = Microsoft.AspNetCore.Components.Web.ErrorEventArgs;

namespace Cyrerix.Components.Shared;

/// <summary>
/// Plays one camera clip inline, with a download link.
///
/// Until the clip is ready the player shows the frame the clip was stamped against
/// with a spinner, and it listens for <see cref="ClipUpdateService.ClipUpdated"/> so
/// the moment the clip is ready the poster is swapped for the real video with no reload.
/// </summary>
public class CameraClipPlayer : ComponentBase, IDisposable
{
    /// <summary>The clip to play.</summary>
    [Parameter, EditorRequired]
    public int ClipId { get; set; }

    /// <summary>
    /// The frame shown while the clip is pending and as the video's poster.
    /// Defaults to the poster recorded on the clip itself.
    /// </summary>
    [Parameter]
    public int? PosterImageId { get; set; }

    /// <summary>Accessible name of the video.</summary>
    [Parameter] public string Label { get; set; } = "Video clip from the camera";

    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private ClipUpdateService ClipUpdates { get; set; } = null!;
    [Inject] private IClipStore Clips { get; set; } = null!;

    private string? Poster => (PosterImageId ?? _clip?.PosterImageId) is { } imageId
        ? $"/camera/image/{imageId}" : null;

    private CameraClip? _clip;
    private bool _loaded;
    private bool _loadFailed;
    /// <summary>
    /// The browser could not play the file it was given; a playback hint is shown
    /// instead of the clip's note.
    /// </summary>
    private bool _playbackFailed;
    private bool _subscribed;
    private int _tenantId;
    private int? _boundClipId;
    private int _loadVersion;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Derived before the branches because the ready, pending and fallback branches all choose
        // by it.
        var view = ClipDisplay.ViewOf(_clip);
        if (!_loaded)
        {
            b.AddMarkupContent(0, "<div class=\"clip-frame\"><div class=\"clip-status\"><div class=\"spinner-border spinner-border-sm\" role=\"status\"><span class=\"visually-hidden\">Loading clip…</span></div></div></div>");
            return;
        }
        if (_loadFailed)
        {
            b.OpenElement(1, "div");
            b.AddAttribute(2, "class", "clip-message");
                b.AddMarkupContent(3, "<i class=\"bi bi-exclamation-triangle\" aria-hidden=\"true\"></i>");
                b.OpenElement(4, "span");
                b.AddContent(5, "The clip could not be loaded");
                b.CloseElement();
            b.CloseElement();
            return;
        }
        if (view == ClipView.Ready)
        {
            // poster= is what the browser paints while preload="metadata" has nothing to
            // show yet; it is left out when no poster is known.
            b.OpenElement(6, "video");
            b.AddAttribute(7, "class", "clip-video");
            b.AddAttribute(8, "controls");
            b.AddAttribute(9, "preload", "metadata");
            b.AddAttribute(10, "playsinline");
            b.AddAttribute(11, "poster", Poster);
            b.AddAttribute(12, "src", $"/camera/clip/{ClipId}");
            b.AddAttribute(13, "aria-label", Label);
            b.AddAttribute(14, "onerror", EventCallback.Factory.Create<ErrorEventArgs>(this, OnVideoError));
            b.CloseElement();
            b.AddMarkupContent(15, "\r\n    ");
            b.OpenElement(16, "div");
            b.AddAttribute(17, "class", "clip-actions");
                b.OpenElement(18, "a");
                b.AddAttribute(19, "class", "btn-ghost");
                b.AddAttribute(20, "href", $"/camera/clip/{ClipId}?download=1");
                b.AddAttribute(21, "download");
                b.AddMarkupContent(22, "<i class=\"bi bi-download me-1\" aria-hidden=\"true\"></i>");
                // _clip is non-null here, since ClipDisplay gives Ready only for a loaded clip.
                b.AddContent(23, ClipDisplay.DownloadText(_clip!.SizeBytes));
                b.CloseElement();
                if (_playbackFailed)
                {
                    b.OpenElement(24, "span");
                    b.AddAttribute(25, "class", "clip-hint");
                    b.AddAttribute(26, "role", "alert");
                    b.AddMarkupContent(27, "<i class=\"bi bi-exclamation-triangle me-1\" aria-hidden=\"true\"></i>");
                    b.AddContent(28, ClipDisplay.PlaybackHint(_clip!.VideoCodec));
                    b.CloseElement();
                }
                else if (!string.IsNullOrWhiteSpace(_clip!.Note))
                {
                    b.OpenElement(29, "span");
                    b.AddAttribute(30, "class", "clip-note");
                    b.AddContent(31, _clip!.Note);
                    b.CloseElement();
                }
            b.CloseElement();
            return;
        }
        if (view == ClipView.Recording)
        {
            b.OpenElement(32, "div");
            b.AddAttribute(33, "class", "clip-frame");
            var imageUrl = Poster;
            if (imageUrl is not null)
            {
                b.OpenElement(34, "img");
                b.AddAttribute(35, "src", imageUrl);
                b.AddAttribute(36, "alt");
                b.AddAttribute(37, "class", "clip-poster");
                b.CloseElement();
            }
                b.OpenElement(38, "div");
                b.AddAttribute(39, "class", "clip-status");
                b.AddAttribute(40, "role", "status");
                b.AddMarkupContent(41, "<div class=\"spinner-border spinner-border-sm\" aria-hidden=\"true\"></div>\r\n            ");
                b.OpenElement(42, "span");
                b.AddContent(43, ClipDisplay.Text(view));
                b.CloseElement();
                b.CloseElement();
            b.CloseElement();
            return;
        }
        b.OpenElement(44, "div");
        b.AddAttribute(45, "class", "clip-message");
        b.AddAttribute(46, "role", "status");
            b.OpenElement(47, "i");
            b.AddAttribute(48, "class", "bi " + ClipDisplay.Icon(view));
            b.AddAttribute(49, "aria-hidden", "true");
            b.CloseElement();
            b.OpenElement(50, "span");
            b.AddContent(51, ClipDisplay.Message(_clip));
            b.CloseElement();
        b.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Returning early keeps a re-render of the parent from resetting the shown clip and
        // refetching it; only a change of ClipId starts a new load.
        if (_boundClipId == ClipId) return; // a sibling render of the same clip

        _boundClipId = ClipId;
        // Each load takes a new version so an older read that finishes late can tell it was
        // superseded and leave the fields alone.
        var version = ++_loadVersion;

        _loaded = false;
        _loadFailed = false;
        _playbackFailed = false;
        _clip = null;

        try
        {
            // The tenant is resolved once per component; a missing or unparsable tenant_id claim
            // leaves it at zero and it is looked up again on the next load.
            if (_tenantId == 0)
            {
                var user = (await AuthState.GetAuthenticationStateAsync()).User;
                _tenantId = int.TryParse(user.FindFirst("tenant_id")?.Value, out var tenantId)
                    ? tenantId : 0;
            }

            // Before the read: a clip that finishes encoding in the gap would otherwise be
            // announced before anyone is listening, and this view would sit on its spinner.
            Subscribe();

            var clip = await Clips.GetAsync(ClipId, _tenantId);
            // A newer ClipId arrived while this read was awaited; that load owns the fields now.
            if (version != _loadVersion) return;

            Apply(clip);
        }
        catch (Exception ex)
        {
            if (version != _loadVersion) return;
            // A failed load will never turn ready on its own, so stop listening for announcements.
            Unsubscribe();
            _loaded = true;
            _loadFailed = true;
            UiErrors.Report(ex, nameof(CameraClipPlayer) + ".Load");
        }
    }

    private void Apply(CameraClip? clip)
    {
        // An announcement that lost the race to the read can still name the pending
        // state of a clip that is already shown further along. Keep whatever is
        // already shown in that case.
        if (clip is not null
            && clip.Status == ClipStatus.Recording
            && _clip is not null
            && _clip.Status != ClipStatus.Recording
            && _clip.Id == clip.Id)
        {
            return;
        }

        // A null clip is stored as well, and ClipDisplay decides what a missing clip shows.
        _clip = clip;
        _loaded = true;

        // Only a pending clip can still change, so only then keep listening.
        if (clip is not null && clip.Status == ClipStatus.Recording)
            Subscribe();
        else
            Unsubscribe();
    }

    private async Task OnClipUpdated(int tenantId, int clipId)
    {
        // The service announces every clip of every tenant, so anything not for this tenant and
        // clip is ignored.
        if (tenantId != _tenantId || clipId != ClipId) return;

        // The announcement carries ids, not values, so fetch the new state here and
        // hand it to the renderer: a component is only reachable from its renderer's context.
        try
        {
            var clip = await Clips.GetAsync(clipId, tenantId);
            await InvokeAsync(() =>
            {
                // ClipId can change between the fetch and the marshalled callback; a result for
                // the old clip must not overwrite the new one.
                if (clipId != ClipId) return;
                Apply(clip);
                StateHasChanged();
            });
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { UiErrors.Report(ex, nameof(CameraClipPlayer) + "." + nameof(OnClipUpdated)); }
    }

    /// <summary>
    /// Set from the video element's error event; it stays set until another ClipId is loaded.
    /// </summary>
    private void OnVideoError() => _playbackFailed = true;

    /// <summary>
    /// The flag makes repeated calls harmless, so the handler is never attached twice and one
    /// announcement never triggers two fetches.
    /// </summary>
    private void Subscribe()
    {
        if (_subscribed) return;
        ClipUpdates.ClipUpdated += OnClipUpdated;
        _subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!_subscribed) return;
        ClipUpdates.ClipUpdated -= OnClipUpdated;
        _subscribed = false;
    }

    /// <summary>
    /// Detaching here stops a disposed player from being kept alive by the service's event.
    /// </summary>
    public void Dispose() => Unsubscribe();
}
