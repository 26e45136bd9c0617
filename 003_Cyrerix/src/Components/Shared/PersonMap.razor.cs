using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared;

/// <summary>
/// A marker map of where the person's sensors have reported from, drawn by person-map.js.
/// </summary>
/// <remarks>
/// Renders a fixed-height container and, after the first render, asks person-map.js to draw
/// the points on it. The component owns no points of its own: it takes them as a parameter,
/// holds the JS handle, and disposes it.
///
/// One map per component, the id minted from a guid so two components on the page cannot
/// share one.
/// </remarks>
public class PersonMap : ComponentBase, System.IAsyncDisposable
{
    /// <summary>One map marker: a position and how the sensor read there.</summary>
    /// <param name="Lat">Latitude of the reading.</param>
    /// <param name="Lng">Longitude of the reading.</param>
    /// <param name="EventType">The PersonEventType's name.</param>
    /// <param name="Timestamp">When the reading was taken.</param>
    public record MapPoint(double Lat, double Lng, string EventType, System.DateTime Timestamp);

    /// <summary>Logging.</summary>
    [Inject] ILogger<PersonMap> Log { get; set; } = default!;

    /// <summary>JS interop for pushing new points into the map.</summary>
    [Inject] IJSRuntime JS { get; set; } = default!;

    /// <summary>The person's location readings to draw.</summary>
    [Parameter, EditorRequired] public List<MapPoint> Points { get; set; } = new();

    /// <summary>CSS height of the map element.</summary>
    [Parameter] public string Height { get; set; } = "340px";

    /// <summary>One id for the page, so two maps cannot share one.</summary>
    readonly string _id = "hmap-" + System.Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The module and map handle are kept so DisposeAsync can release both; they stay null when the
    /// map was never started.
    /// </summary>
    IJSObjectReference? _module;
    IJSObjectReference? _mapHandle;
    /// <summary>
    /// Set only once both JS calls have succeeded, so a failed start leaves every later render and
    /// UpdatePointsAsync doing nothing.
    /// </summary>
    bool _initialised;

    /// <summary>
    /// The last points that were handed to the map, so a render pushes only a new list.
    /// </summary>
    List<MapPoint>? _drawn;

    /// <inheritdoc/>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", _id);
        __builder.AddAttribute(2, "role", "region");
        __builder.AddAttribute(3, "aria-label", "Map of recent positions");
        __builder.AddAttribute(4, "style", "width:100%; height:" + Height + "; border-radius:var(--radius); overflow:hidden; background:#e0e0e0;");
        __builder.CloseElement();
    }

    /// <summary>
    /// A sensor reading's value as the PersonEventType it stands for.
    /// </summary>
    /// <remarks>
    /// An out-of-range value reads as Movement rather than throwing, since a
    /// reading comes from outside the app.
    /// </remarks>
    public static PersonEventType EventTypeFromValue(double v) =>
        System.Enum.IsDefined(typeof(PersonEventType), (int)v) ? (PersonEventType)(int)v : PersonEventType.Movement;

    /// <summary>
    /// The readings that have somewhere to mark, as the points the map takes.
    /// </summary>
    /// <remarks>
    /// A reading without a position is left out rather than marked at 0,0. Oldest first.
    /// </remarks>
    public static List<MapPoint> PointsFrom(IEnumerable<SensorReading> readings) =>
        [.. readings
            .Where(r => r.Latitude is not null && r.Longitude is not null)
            .OrderBy(r => r.Timestamp)
            .Select(r => new MapPoint(r.Latitude!.Value, r.Longitude!.Value,
                EventTypeFromValue(r.Value).ToString(), r.Timestamp))];

    /// <inheritdoc/>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The container element exists in the DOM only after the first render, so the map is
        // started here and not in OnInitialized.
        if (firstRender)
        {
            // With no points there is nothing to draw, and the map is left as the grey box
            // the container is.
            if (Points.Count == 0)
                return;

            try
            {
                // Points is read once so the list handed to initMap is the same instance recorded
                // in _drawn. A parameter change during the awaits is then caught by the reference
                // check below.
                var points = Points;
                // The version in the query string gives each app version its own module URL, so a
                // new build does not run a module the browser has cached.
                _module = await JS.InvokeAsync<IJSObjectReference>(
                    "import", "/js/person-map.js?v=" + AppInfo.Version);
                _mapHandle = await _module.InvokeAsync<IJSObjectReference>("initMap", _id, points);
                _drawn = points;
                // This stays false if the import or initMap throws, which also leaves the
                // reference check below inert.
                _initialised = true;
            }
            catch (Exception ex)
            {
                // A map that fails to start is logged at debug level only; the page keeps the
                // plain grey container.
                Log.LogDebug(ex, "PersonMap could not start");
            }
        }

        // New points arrive as a new list, so the instance the map is drawing has been
        // replaced and the two are no longer the same reference.
        if (_initialised && !ReferenceEquals(_drawn, Points))
        {
            // This is recorded before the await, so a render that arrives while the push is in
            // flight does not push the same list again.
            _drawn = Points;
            await UpdatePointsAsync(Points);
        }
    }

    /// <summary>
    /// Pushes new points into the drawn map.
    /// </summary>
    public async Task UpdatePointsAsync(List<MapPoint> points)
    {
        // Calls made before the map exists, or after it failed to start, are dropped rather than
        // queued.
        if (!_initialised || _mapHandle is null)
            return;

        try
        {
            // A disconnected circuit is ignored because there is no page left to update. Other JS
            // failures are only logged.
            await _mapHandle.InvokeVoidAsync("updatePoints", points);
        }
        catch (JSDisconnectedException) { }
        catch (JSException ex)
        {
            Log.LogDebug(ex, "PersonMap.updatePoints failed");
        }
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_mapHandle is not null)
            {
                // The JS-side dispose is attempted on its own, so its failure still lets the
                // handle itself be released below.
                try { await _mapHandle.InvokeVoidAsync("dispose"); }
                catch (JSException ex)
                {
                    Log.LogDebug(ex, "PersonMap.dispose failed");
                }

                // The map handle is released before the module that created it.
                await _mapHandle.DisposeAsync();
            }

            // The module can exist without a map handle when initMap threw, so it is released
            // independently.
            if (_module is not null)
                await _module.DisposeAsync();
        }
        catch (JSDisconnectedException) { }
    }
}
