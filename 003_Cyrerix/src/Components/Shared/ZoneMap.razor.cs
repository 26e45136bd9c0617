using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared;

/// <summary>
/// Interactive map for drawing or inspecting a zone *boundary* (possibly
/// several polygons), or, with <see cref="ImageUrl"/>, named regions drawn
/// on an image. Rendering and editing happen in the JavaScript module; the
/// host reacts to <see cref="OnStateChanged"/> (polygon count / draw state /
/// dirty) to enable its buttons, and saves via <see cref="GetPolygonsAsync"/>
/// or <see cref="GetRegionsAsync"/>.
/// </summary>
public class ZoneMap : ComponentBase, IAsyncDisposable
{
    [Inject] private ILogger<ZoneMap> Log { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Existing polygons to show (loaded / saved zone).
    /// </summary>
    [Parameter]
    public IReadOnlyList<IReadOnlyList<ZoneService.GeoPoint>> Polygons { get; set; }
        = [];

    /// <summary>
    /// Draw / edit new polygons over the existing ones.
    /// </summary>
    [Parameter]
    public bool Editable { get; set; }

    /// <summary>
    /// Optional context boundaries shown read-only behind
    /// <see cref="Polygons"/>, each with its own kind.
    /// </summary>
    [Parameter]
    public IReadOnlyList<ContextZone> Context { get; set; } = [];

    /// <summary>
    /// CSS height of the map container.
    /// </summary>
    [Parameter]
    public string Height { get; set; } = "520px";

    /// <summary>
    /// Accessible label of the map container.
    /// </summary>
    [Parameter]
    public string AriaLabel { get; set; } = "Map of the zone boundary";

    /// <summary>
    /// Regions shown on the image in image mode, in the image's own
    /// coordinates.
    /// </summary>
    [Parameter]
    public IReadOnlyList<NamedPolygon> ImagePolygons { get; set; } = [];

    /// <summary>
    /// Overlay of (name, kind, boundary) shown read-only.
    /// </summary>
    public record ContextZone(string Name, string Kind,
        IReadOnlyList<IReadOnlyList<ZoneService.GeoPoint>> Polygons);

    /// <summary>
    /// Initial view centre; without it the script picks its own default view.
    /// </summary>
    [Parameter]
    public double? CenterLat { get; set; }

    [Parameter]
    public double? CenterLng { get; set; }

    /// <summary>
    /// Raised by the script with the current editor state.
    /// </summary>
    [Parameter]
    public EventCallback<MapState> OnStateChanged { get; set; }

    /// <summary>
    /// Optional image to draw on instead of a map: the editor then shows
    /// <see cref="ImagePolygons"/> in the image's coordinates.
    /// </summary>
    [Parameter]
    public string ImageUrl { get; set; }

    /// <summary>
    /// Point limit per polygon passed to the editor.
    /// </summary>
    [Parameter]
    public int MaxPoints { get; set; }

    /// <summary>
    /// Max number of polygons passed to the editor.
    /// </summary>
    [Parameter]
    public int MaxPolygons { get; set; }

    /// <summary>
    /// Asks the host to handle deleting a polygon; raised from the editor
    /// with the polygon's index.
    /// </summary>
    [Parameter]
    public EventCallback<int> OnDeleteRequested { get; set; }

    /// <summary>
    /// Raised when the script reports the supplied <see cref="ImageUrl"/> as
    /// unavailable; the host is expected to drop the image.
    /// </summary>
    [Parameter]
    public EventCallback OnImageUnavailable { get; set; }

    /// <summary>
    /// Edit a reference location: when on, the editor lets the user place a
    /// single point, reported back via <see cref="OnMarkerChanged"/>.
    /// </summary>
    [Parameter]
    public bool PlaceMarker { get; set; }

    /// <summary>
    /// The current reference point (lat/lng) shown on the map, or null when
    /// none is set yet.
    /// </summary>
    [Parameter]
    public ZoneService.GeoPoint? Marker { get; set; }

    [Parameter]
    public EventCallback<ZoneService.GeoPoint?> OnMarkerChanged { get; set; }

    private bool ImageMode => !string.IsNullOrEmpty(ImageUrl);

    private IJSObjectReference? _module;
    private IJSObjectReference? _map;
    private DotNetObjectReference<ZoneMap>? _self;
    /// <summary>
    /// The random suffix keeps element ids unique when several maps are on one page. The eight hex
    /// characters are enough for that purpose.
    /// </summary>
    private readonly string _id = "zmap-" + Guid.NewGuid().ToString("N")[..8];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // This renders only an empty container; everything inside it is drawn by the script.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", _id);
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "role", "application");
        builder.AddAttribute(4, "aria-label", AriaLabel);
        builder.AddAttribute(5, "style",
            $"width:100%; height:{Height}; border-radius:var(--radius); overflow:hidden; background:{(ImageMode ? "var(--media-bg)" : "var(--bg-raised)")};");
        builder.CloseElement();
    }

    /// <summary>
    /// Setup runs once, on the first render, because the container div with _id must already exist
    /// in the DOM for the script to attach to it. Later parameter changes are not pushed to the
    /// script; use the public methods for that.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        try
        {
            // The reference is created before the import so the script can call back into this
            // instance from initZoneMap; it is released only in DisposeAsync, after the map's own
            // dispose.
            _self = DotNetObjectReference.Create(this);
            // The version query string makes browsers fetch the module again when the app version
            // changes, instead of reusing a cached copy.
            _module = await JS.InvokeAsync<IJSObjectReference>("import",
                $"/js/zone-map.js?v={AppInfo.Version}");
            _map = await _module.InvokeAsync<IJSObjectReference>("initZoneMap",
                _id, _self,
                new
                {
                    editable = Editable,
                    center = CenterLat is { } a && CenterLng is { } o
                        ? new[] { a, o }
                        : null,
                    // Arrays-of-pairs rather than objects; in image mode the
                    // image regions' X/Y are sent instead of the map points.
                    polygons = ImageMode
                        ? ImagePolygons.Select(p =>
                                p.Points.Select(q => new[] { q.X, q.Y }).ToArray())
                            .ToArray()
                        : ToArrays(Polygons),
                    names = ImageMode
                        ? ImagePolygons.Select(p => p.Name).ToArray()
                        : null,
                    context = Context
                        .Select(c => new
                        {
                            name = c.Name,
                            kind = c.Kind,
                            polygons = ToArrays(c.Polygons),
                        })
                        .ToArray(),
                    image = ImageMode ? new { url = ImageUrl } : null,
                    maxPoints = MaxPoints,
                    maxPolygons = MaxPolygons,
                    hasDeleteDialog = OnDeleteRequested.HasDelegate,

                    place = PlaceMarker,
                    marker = Marker is { } m3
                        ? new[] { m3.Lat, m3.Lng }
                        : null,
                });
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException e) when (ImageMode && e.Message.Contains("image-unavailable"))
        {
            // The host drops the image.
            await OnImageUnavailable.InvokeAsync();
        }
        catch (JSException e)
        {
            // Other init failures leave _map null, so every later call becomes a no-op.
            Log.LogWarning(e, "ZoneMap.init failed");
        }
    }

    [JSInvokable]
    public Task OnMapState(MapState state) => OnStateChanged.InvokeAsync(state);

    [JSInvokable]
    public Task OnDeleteRequestedFromMap(int index) =>
        OnDeleteRequested.InvokeAsync(index);

    /// <summary>
    /// The script's coordinates are checked for range before they reach the host. A missing or
    /// out-of-range value is reported as null, so for example (91, 10) clears the marker rather
    /// than storing an invalid point.
    /// </summary>
    [JSInvokable]
    public Task OnMarkerFromMap(double? lat, double? lng) =>
        OnMarkerChanged.InvokeAsync(
            lat is >= -90 and <= 90 && lng is >= -180 and <= 180
                ? new ZoneService.GeoPoint(lat.Value, lng.Value)
                : null);

    /// <summary>
    /// Places the editor's reference marker at the current view centre.
    /// Call while <see cref="PlaceMarker"/> is on.
    /// </summary>
    public Task PlaceMarkerAtCenterAsync() =>
        CallAsync("placeMarkerAtCenter");

    /// <summary>
    /// Clears the reference marker.
    /// </summary>
    public Task RemoveMarkerAsync() => CallAsync("removeMarker");

    public Task StartDrawingAsync() => CallAsync("startDrawing");

    public Task FinishDrawingAsync() => CallAsync("finishDrawing");

    public Task CancelDrawingAsync() => CallAsync("cancelDrawing");

    public Task UndoPointAsync() => CallAsync("undoPoint");

    public Task DeleteSelectedAsync() => CallAsync("deleteSelected");

    public Task ClearAllAsync() => CallAsync("clearAll");

    public Task FitAsync() => CallAsync("fit");

    public Task AddRectangleAsync() => CallAsync("addRectangle");

    public Task SelectAsync(int index) => CallAsync("selectPolygon", index);

    public Task DeletePolygonAsync(int index) => CallAsync("deletePolygon", index);

    public Task RenameAsync(int index, string name) =>
        CallAsync("renamePolygon", index, name);

    public Task SetPolygonsAsync(IReadOnlyList<IReadOnlyList<ZoneService.GeoPoint>> polygons) =>
        CallAsync("setPolygons", ToArrays(polygons));

    public async Task<List<List<ZoneService.GeoPoint>>> GetPolygonsAsync()
    {
        // Before initialisation, or after a failed init, there is nothing to read, so this returns
        // an empty list rather than null. GetRegionsAsync returns null in the same case.
        if (_map is null)
        {
            return [];
        }

        double[][][] result =
            await _map.InvokeAsync<double[][][]>("getPolygons");
        // Each pair from the script is read as [lat, lng], the same order ToArrays sends.
        return result
            .Select(r => r.Select(p => new ZoneService.GeoPoint(p[0], p[1])).ToList())
            .ToList();
    }

    public async Task<List<NamedPolygon>?> GetRegionsAsync()
    {
        if (_map is null)
        {
            return null;
        }

        // Image regions come back in the image's own X/Y coordinates, not lat/lng.
        JsRegion[] result = await _map.InvokeAsync<JsRegion[]>("getRegions");
        return result
            .Select(r => new NamedPolygon(
                r.Name ?? "",
                r.Points.Select(p => new DetectionPoint(p[0], p[1])).ToList()))
            .ToList();
    }

    /// <summary>
    /// Fire-and-forget map method, guarded against a map that is no longer
    /// there; a lost connection is ignored, script errors are logged.
    /// </summary>
    private async Task CallAsync(string method, params object?[] args)
    {
        // While the map is missing, calls are silently dropped, so host buttons can fire before
        // initialisation finishes without throwing.
        if (_map is null)
        {
            return;
        }

        try
        {
            // The params array is passed as the argument list, so CallAsync("renamePolygon", 2,
            // "North") reaches the script as renamePolygon(2, "North").
            await _map.InvokeVoidAsync(method, args);
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException e)
        {
            // Script failures here are logged at debug level only and are not rethrown, so the
            // caller never learns whether the call took effect.
            Log.LogDebug(e, "ZoneMap.{Method} failed", method);
        }
    }

    private static double[][][] ToArrays(IReadOnlyList<IReadOnlyList<ZoneService.GeoPoint>> polygons) =>
        polygons
            .Select(r => r.Select(p => new[] { p.Lat, p.Lng }).ToArray())
            .ToArray();

    /// <summary>
    /// Editor state reported by the script to the host.
    /// </summary>
    public record MapState(
        int Polygons,
        bool Selected,
        bool Drawing,
        int DraftPoints,
        bool Dirty,
        int SelectedIndex = -1,
        string[]? Names = null,
        int[]? Points = null
    );

    public record NamedPolygon(
        string Name,
        List<DetectionPoint> Points
        );

    /// <summary>
    /// This is the shape the script returns for getRegions: each point is an [x, y] pair.
    /// </summary>
    private sealed record JsRegion(string Name, double[][] Points);

    public async ValueTask DisposeAsync()
    {
        // A lost circuit can make any of these calls throw JSDisconnectedException. The outer
        // catch covers all of them, and _self is still released afterwards.
        try
        {
            if (_map is not null)
            {
                try
                {
                    // The script's dispose is tried before the reference is released. A script
                    // error there is logged so that the map and module references are still freed.
                    await _map.InvokeVoidAsync("dispose");
                }
                catch (JSException e)
                {
                    Log.LogDebug(e, "ZoneMap.dispose failed");
                }

                await _map.DisposeAsync();
            }

            if (_module is not null)
            {
                await _module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException)
        {
        }

        // This runs last, after the map is disposed, so the script has no chance to invoke methods
        // on a released reference during its teardown.
        _self?.Dispose();
    }
}
