using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared;

/// <summary>
/// Eternity scroll: one tall list of rows that pages in place as the reader
/// nears either end. A JS scroller calls back into <see cref="Load"/> and
/// reports the visible page; the <see cref="FloatingPager"/> jumps between
/// pages. Paging stops at an edge once the <see cref="IScrollingList"/>'s
/// HasNext / HasPrevious flips off.
/// </summary>
public class EternityScroll : ComponentBase, IAsyncDisposable
{
    [Inject] private ILogger<EternityScroll> Log { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Parameter, EditorRequired] public IScrollingList List { get; set; } = null!;
    /// <summary>Accessible name of the page-jump button, e.g. "Events".</summary>
    [Parameter] public string Label { get; set; } = "Pages";
    [Parameter, EditorRequired] public RenderFragment ChildContent { get; set; } = null!;

    // The rows' container: everything that may scroll. data-* mirrors the state
    // the JS scroller consults, so a render mid-firing cannot desync them.
    private ElementReference _root;
    private FloatingPager? _pager;

    private IJSObjectReference? _module;
    private IJSObjectReference? _handle;
    private DotNetObjectReference<EternityScroll>? _self;

    private static string Flag(bool on) => on ? "true" : "false";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eternity");
        builder.AddElementReferenceCapture(2, value => _root = value);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "eternity-rows");
        // These values are re-rendered on every state change, so the JS scroller always reads the
        // list's current generation and edges straight from the DOM.
        builder.AddAttribute(5, "data-gen", List.Generation);
        builder.AddAttribute(6, "data-first", List.FirstPage);
        builder.AddAttribute(7, "data-has-prev", Flag(List.HasPrevious));
        builder.AddAttribute(8, "data-has-next", Flag(List.HasNext));
        builder.AddAttribute(9, "data-loading-prev", Flag(List.LoadingPrevious));
        builder.AddContent(10, ChildContent);
        builder.CloseElement();
        builder.OpenComponent<FloatingPager>(12);
        builder.AddComponentParameter(13, "List", List);
        builder.AddComponentParameter(14, "Label", Label);
        builder.AddComponentParameter(15, "OnGoTo", EventCallback.Factory.Create<int>(this, GoToAsync));
        builder.AddComponentReferenceCapture(16, value => _pager = (FloatingPager)value);
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The module is attached once for the component's lifetime. Later renders only refresh the
        // data-* attributes.
        if (!firstRender)
        {
            return;
        }
        try
        {
            _self = DotNetObjectReference.Create(this);
            // The app version in the query string makes a new release fetch the module fresh
            // rather than a cached one.
            _module = await JS.InvokeAsync<IJSObjectReference>("import", $"/js/eternity-scroll.js?v={AppInfo.Version}");
            if (_module is not null)
            {
                _handle = await _module.InvokeAsync<IJSObjectReference>("attach", _root, _self);
            }
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException ex)
        {
            // Without the observers the page keeps working with its buttons.
            Log.LogWarning(ex, "EternityScroll.attach failed");
        }
    }

    /// <summary>The sentinel fired: page the list in its direction.</summary>
    [JSInvokable]
    public Task<bool> Load(string direction) =>
        direction == "previous" ? List.LoadPreviousAsync() : List.LoadNextAsync();

    /// <summary>Scroll spy: the page whose rows mostly fill the viewport.</summary>
    [JSInvokable]
    public void OnVisiblePage(int page) => _pager?.SetVisible(page);

    // Loaded pages are scrolled to; the page just past either end is loaded in
    // place; any other page resets the list there.
    private async Task GoToAsync(int page)
    {
        // Page numbers start at 1, so lower requests are ignored.
        if (page < 1)
        {
            return;
        }
        // The pager is marked first, so the jump shows at once even while the load is still
        // pending.
        _pager?.SetVisible(page);
        if (List.Contains(page))
        {
            await ScrollToAsync(page);
            return;
        }
        // With pages 3 to 5 loaded, page 6, or page 2, is extended in place, provided more exists
        // in that direction. Page 9 resets the list through JumpAsync.
        var nextEdge = page == List.LastPage + 1 && List.HasNext;
        var previousEdge = page == List.FirstPage - 1 && List.HasPrevious;
        if (!nextEdge && !previousEdge)
        {
            await List.JumpAsync(page);
            return;
        }
        // The scroll happens before the load, so the view sits at the loaded edge while the new
        // rows arrive.
        await ScrollToAsync(page);
        if (nextEdge)
        {
            await List.LoadNextAsync();
        }
        else
        {
            await List.LoadPreviousAsync();
        }
    }

    private async Task ScrollToAsync(int page)
    {
        if (_handle is null)
        {
            return;
        }
        try
        {
            await _handle.InvokeVoidAsync("scrollToPage", page);
        }
        catch (JSDisconnectedException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_handle is not null)
            {
                // The JS side is asked to drop its observers before the reference is released.
                await _handle.InvokeVoidAsync("dispose");
                await _handle.DisposeAsync();
            }
            if (_module is not null)
            {
                await _module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException ex)
        {
            Log.LogDebug(ex, "EternityScroll.dispose");
        }
        // This runs after the try block, so the .NET reference is freed even if the JS cleanup
        // failed.
        _self?.Dispose();
    }
}
