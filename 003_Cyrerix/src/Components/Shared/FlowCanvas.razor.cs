using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared;

/// <summary>
/// Host for the script-side flow canvas (<c>cyrerixFlow</c>). The canvas owns the graph; the
/// page talks to it through one-shot interop calls, and node payloads travel as
/// <see cref="JsonElement"/>s. Every call waits for the canvas to be initialised first.
/// </summary>
public partial class FlowCanvas : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ILogger<FlowCanvas> Log { get; set; } = default!;

    /// <summary>
    /// A unique id per instance lets several canvases share a page and lets the script address each
    /// by id.
    /// </summary>
    private readonly string _canvasId = $"hf-canvas-{Guid.NewGuid():N}";

    /// <summary>
    /// Completed once the canvas has been initialised.
    /// <c>RunContinuationsAsynchronously</c>: completing the task must not run the awaiting
    /// continuations inline.
    /// </summary>
    private readonly TaskCompletionSource _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private DotNetObjectReference<FlowCanvas>? _selfRef;

    private bool _initialised;

    /// <summary>
    /// Graph JSON to load once the surface is up. Leave null to start from an empty graph.
    /// </summary>
    [Parameter] public string? InitialGraphJson { get; set; }

    /// <summary>Fired as <c>(Key, NodeId, DataJson)</c> — Key names the node type,
    /// NodeId its id for in-place updates, DataJson its payload.</summary>
    [Parameter] public EventCallback<(string Key, string NodeId, string DataJson)> OnNodeSelected { get; set; }

    /// <summary>Fired when the graph changed on the canvas.</summary>
    [Parameter] public EventCallback OnGraphChanged { get; set; }

    /// <summary>Fired when the trigger removal was refused.</summary>
    [Parameter] public EventCallback OnTriggerRemoveBlocked { get; set; }

    /// <summary>Fired when a drag-to-connect was refused — <c>reason</c> carries the wording.</summary>
    [Parameter] public EventCallback<string> OnConnectionRejected { get; set; }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        // The reference is kept so the script can call the JSInvokable methods; it is released in
        // DisposeAsync.
        _selfRef = DotNetObjectReference.Create(this);
        try
        {
            await JS.InvokeVoidAsync("cyrerixFlow.init", _canvasId, InitialGraphJson ?? "{}",
                RuleCatalog.ToJson(), _selfRef);
            _initialised = true;
            // Releasing the ready task lets every queued CallAsync proceed; each waits on it
            // first.
            _ready.TrySetResult();
        }
        catch (JSDisconnectedException)
        {
            // Circuit went away before init — cancel anything waiting on the ready task.
            _ready.TrySetCanceled();
        }
        catch (JSException ex)
        {
            // Init failed in the script — waiters see the exception instead of hanging.
            Log.LogError(ex, "cyrerixFlow.init failed");
            // Without completing the task here, every pending and later call would wait forever.
            _ready.TrySetException(ex);
        }
    }

    // ── Public method surface, mirrors the script bridge ──

    public async Task<bool> LoadGraphAsync(string graphJson)
        => await CallAsync<bool>("load", graphJson);

    public async Task<string> ExportGraphAsync()
        => await CallAsync<string>("exportGraph");

    public async Task<int> AddNodeAsync(string key, double x, double y, object? data = null)
        => await CallAsync<int>("addNode", key, x, y, ToElement(data));

    public async Task<bool> UpdateNodeDataAsync(string nodeId, object data)
        => await CallAsync<bool>("updateNodeData", nodeId, ToElement(data));

    public async Task<int> ClearAsync() => await CallAsync<int>("clearCanvas");

    public async Task MarkInvalidAsync(IEnumerable<string> nodeIds)
        => await CallAsync<object?>("markInvalid", nodeIds.ToArray());

    /// <summary>Zoom the surface one step in the given direction. Returns the new zoom level.</summary>
    public async Task<double> ZoomAsync(int direction)
        => await CallAsync<double>("zoom", direction);

    /// <summary>Fit every node into view. Returns the new zoom level.</summary>
    public async Task<double> FitViewAsync()
        => await CallAsync<double>("fitView");

    /// <summary>
    /// The current viewport's centre in flow (canvas) coordinates — the anchor a newly added node
    /// is placed at.
    /// </summary>
    public async Task<CanvasPoint> ViewportCenterAsync()
        => await CallAsync<CanvasPoint>("viewportCenter");

    public async ValueTask DisposeAsync()
    {
        // Destroy is sent only after a successful init, since the script holds nothing for this id
        // otherwise.
        if (_initialised)
        {
            try { await JS.InvokeVoidAsync("cyrerixFlow.destroy", _canvasId); }
            catch (JSDisconnectedException) { /* whole page going away — nothing left to unmount */ }
            catch (JSException ex) { Log.LogDebug(ex, "cyrerixFlow.destroy failed"); }
        }

        // Anything still waiting on the ready task unwinds as a cancelled wait.
        _ready.TrySetCanceled();
        // Disposed last, after destroy, so the script can no longer invoke into a torn-down
        // component.
        _selfRef?.Dispose();
    }

    // helpers

    private async Task<T> CallAsync<T>(string method, params object?[] args)
    {
        // Calls made before the first render completes queue here; a cancelled or failed init
        // surfaces as that exception to the caller.
        await _ready.Task;
        var invocationArgs = new object?[args.Length + 1];
        // Every bridge function takes the canvas id first, so the script can find which canvas the
        // call is for.
        invocationArgs[0] = _canvasId;
        Array.Copy(args, 0, invocationArgs, 1, args.Length);
        // The args array is passed as the argument list, so each element becomes a separate script
        // argument.
        return await JS.InvokeAsync<T>($"cyrerixFlow.{method}", invocationArgs);
    }

    /// <summary>
    /// Serializes node data with <see cref="RuleJson.Options"/> using its runtime type; a
    /// <see cref="JsonElement"/> is passed through as it is.
    /// </summary>
    private static JsonElement ToElement(object? data)
        => data is JsonElement element
            ? element
            : JsonSerializer.SerializeToElement(data ?? new object(), data?.GetType() ?? typeof(object), RuleJson.Options);

    /// <summary>Node selected on the canvas — <c>key</c> identifies the node type,
    /// <c>nodeId</c> the node id (for in-place updates), <c>dataJson</c> its payload.</summary>
    [JSInvokable]
    public Task OnNodeSelectedFromJs(string key, string nodeId, string dataJson)
        => OnNodeSelected.InvokeAsync((key, nodeId, dataJson));

    /// <summary>The graph changed on the canvas.</summary>
    [JSInvokable]
    public Task OnGraphChangedFromJs() => OnGraphChanged.InvokeAsync();

    /// <summary>Refused the trigger removal.</summary>
    [JSInvokable]
    public Task OnTriggerRemoveBlockedFromJs() => OnTriggerRemoveBlocked.InvokeAsync();

    /// <summary>A drag-to-connect was refused (`reason` says why).</summary>
    [JSInvokable]
    public Task OnConnectionRejectedFromJs(string reason) => OnConnectionRejected.InvokeAsync(reason);

    /// <summary>A viewport point in flow (canvas) coordinates — returned by
    /// <see cref="ViewportCenterAsync"/> as the anchor for a newly added node.</summary>
    public sealed record CanvasPoint(double X, double Y);
}
