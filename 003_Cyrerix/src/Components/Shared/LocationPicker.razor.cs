/*
 * Wraps `ZoneMap` in single-marker mode. `Position` is passed in as the marker, and every marker
 * change from the map is forwarded to `PositionChanged`, so the displayed value changes only when
 * the parent supplies a new `Position`. Below the map it shows help text, a live coordinate
 * readout and buttons. Those buttons act on the captured map reference instead of editing
 * `Position` here. The remove button and the readout both depend on whether `Position` is
 * currently set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GeoPoint = Cyrerix.Services.ZoneService.GeoPoint;

namespace Cyrerix.Components.Shared;

/// <summary>
/// <see cref="ZoneMap"/> in marker mode: a single draggable pin with an
/// explicit position readout and a keyboard-accessible fallback (move the
/// map's focus target, zoom with +/−, then press the centring button). The
/// parent binds <see cref="Position"/> two-way; while no position is set
/// the remove button is not shown.
/// </summary>
public class LocationPicker : ComponentBase
{
    [Parameter] public GeoPoint? Position { get; set; }
    [Parameter] public EventCallback<GeoPoint?> PositionChanged { get; set; }
    [Parameter] public string Height { get; set; } = "360px";
    [Parameter] public string AriaLabel { get; set; } = "Map to place a marker on";

    private ZoneMap? map;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ZoneMap>(0);
        builder.AddComponentParameter(1, "PlaceMarker", true);
        builder.AddComponentParameter(2, "Marker", Position);
        builder.AddComponentParameter(3, "Height", Height);
        builder.AddComponentParameter(4, "AriaLabel", AriaLabel);
        builder.AddComponentParameter(5, "OnMarkerChanged",
            EventCallback.Factory.Create<GeoPoint?>(this, MarkerChanged));
        // `map` stays null until this component has rendered once, which is why the click handlers
        // use a null-conditional call with a completed-task fallback.
        builder.AddComponentReferenceCapture(6, value => map = (ZoneMap)value);
        builder.CloseComponent();

        builder.AddMarkupContent(7, "\n\n");
        builder.AddMarkupContent(8,
            "<p class=\"text-muted x-small mt-2 mb-2\">\n" +
            "    Click the map to place the marker and drag it to adjust. With the keyboard: focus the map, move with the arrow keys, zoom with + and −, then use the button below.\n" +
            "</p>\n\n");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "d-flex flex-wrap align-items-center justify-content-between gap-2");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "small");
        // The readout is a polite live region, so screen readers announce coordinate changes made
        // by dragging or by the buttons.
        builder.AddAttribute(13, "role", "status");
        builder.AddAttribute(14, "aria-live", "polite");
        if (Position is { } position)
        {
            builder.AddMarkupContent(15, "<i class=\"bi bi-geo-alt me-1 text-muted\" aria-hidden=\"true\"></i>");
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "style", "font-family:var(--font-mono);");
            builder.AddContent(18, Format(position));
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(19, "<span class=\"text-muted\">No position set.</span>");
        }
        builder.CloseElement();

        builder.AddMarkupContent(20, "\n    ");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "d-flex flex-wrap gap-2");

        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "type", "button");
        builder.AddAttribute(25, "class", "btn-ghost");
        builder.AddAttribute(26, "style", "font-size:var(--fs-sm);");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => map?.PlaceMarkerAtCenterAsync() ?? Task.CompletedTask));
        builder.AddMarkupContent(28, "<i class=\"bi bi-crosshair me-1\" aria-hidden=\"true\"></i>");
        // The label distinguishes first placement from moving an existing marker.
        builder.AddContent(29, Position is null ? "Place marker at map centre" : "Move marker to map centre");
        builder.CloseElement();

        // Removing is only offered when there is something to remove.
        if (Position is not null)
        {
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "class", "btn-ghost");
            builder.AddAttribute(33, "style", "font-size:var(--fs-sm);");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => map?.RemoveMarkerAsync() ?? Task.CompletedTask));
            builder.AddMarkupContent(35, "<i class=\"bi bi-x-lg me-1\" aria-hidden=\"true\"></i>Remove marker\n            ");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Nothing is stored locally, and the parent's binding decides what `Position` becomes.
    /// </summary>
    private Task MarkerChanged(GeoPoint? position) => PositionChanged.InvokeAsync(position);

    /// <summary>
    /// Uses invariant culture so the decimal separator is always a point and cannot clash with the
    /// comma between the values. The format rounds to at most six decimals and drops trailing
    /// zeros, so (51.5, -0.1234567) becomes "51.5, -0.123457".
    /// </summary>
    private static string Format(GeoPoint p) =>
        p.Lat.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) + ", " +
        p.Lng.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
}
