/*
 * A server-interactive page for editing one place: its name, location text, description and map
 * coordinates, plus the list of geofences attached to it. OnInitialized builds a SectionLoader. On
 * the first interactive render, OnAfterRenderAsync reads the tenant claim and calls Load, which
 * fetches the place and its geofences side by side into the page's fields. The render tree is
 * built by hand from those fields and switches between skeleton, not-found and the tabbed form.
 * Save, AddGeofence and DeleteGeofence each check edit rights first, then write through
 * SensorDataService and patch the local state instead of reloading.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Pages;

/// <summary>
/// Only users meeting the TenantEditor policy reach the page, and the route only matches an integer
/// segment, so a path like /places/abc/settings never binds to Id.
/// </summary>
[Authorize(Policy = "TenantEditor")]
[Route("/places/{Id:int}/settings")]
[SiteSettings.InteractiveServerRenderMode]
public class SiteSettings : ComponentBase, IDisposable
{
    /// <summary>
    /// The place id from the route, passed to both data calls in Load; note that GetGeofencesAsync
    /// takes it second and GetSiteWithoutSensorsAsync takes it first.
    /// </summary>
    [Parameter] public int Id { get; set; }

    /// <summary>
    /// Chooses which panel BuildRenderTree draws under the header; Save forces it back to General
    /// when the name is blank.
    /// </summary>
    private enum SettingsTab { General, Location }

    [Inject] private ILogger<SiteSettings> Log { get; set; } = default!;
    /// <summary>The app's shared channel for failures and confirmations (<see cref="UiErrors" />).</summary>
    [Inject] private UiErrors UiErrors { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    /// <summary>
    /// Every read and write of the place and its geofences goes through this service, each call
    /// carrying tenantId.
    /// </summary>
    [Inject] private SensorDataService DataService { get; set; } = default!;
    /// <summary>
    /// Gate called at the start of each mutating action; when it returns false the action stops
    /// without touching the form.
    /// </summary>
    [Inject] private TenantAccess Access { get; set; } = default!;

    private SettingsTab tab = SettingsTab.General;
    private Site? site;
    /// <summary>
    /// Stays 0 until the tenant_id claim is read; a missing or non-numeric claim also leaves it 0,
    /// and Load still runs with that value.
    /// </summary>
    private int tenantId;
    /// <summary>
    /// The edit buffers are filled from site in Load and copied back only in Save, so typing never
    /// changes site itself until a save.
    /// </summary>
    private string editName = "";
    private string editLocation = "";
    private string editDescription = "";
    /// <summary>
    /// Null unless the place had both latitude and longitude; LocationPicker writes new values here
    /// through PositionChanged.
    /// </summary>
    private ZoneService.GeoPoint? editPosition;
    /// <summary>
    /// Set on the first save attempt and never cleared, so after that the name error tracks the
    /// field live as it changes.
    /// </summary>
    private bool showValidation;
    private bool saved;
    private string? saveError;
    /// <summary>
    /// After add and delete this list is patched in place, not reloaded from the service.
    /// </summary>
    private List<Geofence> geofences = [];
    /// <summary>
    /// Non-null while a delete waits for confirmation; BuildRenderTree draws the dialog whenever it
    /// is set.
    /// </summary>
    private Geofence? deleteFence;
    /// <summary>
    /// Raw text of the new-geofence form; AddGeofence parses and validates it only on submit.
    /// </summary>
    private string gfName = "";
    private string gfLat = "";
    private string gfLng = "";
    private string gfPolygon = "";
    /// <summary>
    /// Default radius in metres; unlike the text fields it is not reset after a successful add.
    /// </summary>
    private int gfRadius = 100;
    private string? gfError;

    /// <summary>
    /// The layout is drawn at once with skeleton stand-ins while the place and its
    /// geofences load, so a slow connection shows the page instead of a blank screen.
    /// The fields sit empty until the place lands - which is why the save button waits
    /// behind the same placeholder.
    /// </summary>
    private SectionLoader sections = null!;
    /// <summary>
    /// Both flags are flipped by the completion callback given to sections.Section; siteLoaded
    /// gates the whole form, geofencesLoaded gates the list and the Add button.
    /// </summary>
    private bool siteLoaded;
    private bool geofencesLoaded;

    /// <summary>Renders this page interactively on the server.</summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Applied to the page through the nested attribute on the class declaration.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    /// <summary>
    /// The dispatcher passed in runs each result assignment inside InvokeAsync and then calls
    /// StateHasChanged, so data landing from a background continuation is applied on the renderer's
    /// context and redrawn at once; failures go to UiErrors.Report.
    /// </summary>
    protected override void OnInitialized() =>
        sections = new SectionLoader(nameof(SiteSettings), Log,
            a => InvokeAsync(() => { a(); StateHasChanged(); }),
            UiErrors.Report);

    /// <summary>
    /// sections is created in OnInitialized, which runs before any dispose.
    /// </summary>
    public void Dispose() => sections.Dispose();

    /// <summary>
    /// Loading starts after the first render so the skeleton layout is already on screen while the
    /// data is fetched.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The tenantId check keeps a second first-render pass from loading again once the claim
        // has been read.
        if (!firstRender || tenantId != 0)
        {
            return;
        }

        var state = await AuthStateProvider.GetAuthenticationStateAsync();
        var tid = state.User.FindFirst("tenant_id")?.Value;
        // A claim of "42" gives 42; a missing claim or "abc" gives 0.
        tenantId = int.TryParse(tid, out var id) ? id : 0;
        await Load();
    }


    private async Task Load()
    {
        // Begin comes before either section starts.
        sections.Begin();
        // Copied to a local so both fetch lambdas capture the same value even if the field changes
        // later.
        var tenant = tenantId;

        // Started without awaiting so the geofence fetch runs alongside the place fetch; its task
        // is awaited below.
        var fences = sections.Section("geofences",
            () => DataService.GetGeofencesAsync(tenant, Id),
            g => geofences = g,
            () => geofencesLoaded = true);

        // If the place comes back null, site stays null, the edit fields keep their previous
        // values and the page shows the not-found panel.
        await sections.Section("site",
            () => DataService.GetSiteWithoutSensorsAsync(Id, tenant),
            s =>
            {
                site = s;
                if (s == null)
                {
                    return;
                }
                editName = s.Name;
                editLocation = s.Location ?? "";
                editDescription = s.Description ?? "";
                // Both parts are required: Latitude 59.33 with Longitude null gives null, so a
                // later Save writes null to both columns.
                editPosition = s.Latitude is { } lat && s.Longitude is { } lng
                    ? new ZoneService.GeoPoint(lat, lng)
                    : null;
            },
            () => siteLoaded = true);

        // Awaited last so the summary is logged only once both sections have finished.
        await fences;
        sections.LogSummary("loaded", Id);
    }

    /// <summary>Formats a coordinate for a text box, or blank when unset.</summary>
    private static string PlaceCoord(double? value) =>
        value?.ToString("0.######", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Reads a coordinate a person typed: blank means "not set", a number must lie in
    /// range. Returns false for unparseable input, which the form reports plainly rather
    /// than saving a half-filled geofence.
    /// </summary>
    private static bool TryCoord(string text, double min, double max, out double? value)
    {
        // Start from null so every return path leaves value defined.
        value = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }
        // Commas become dots before parsing with the invariant culture, so "59,33" reads as 59.33.
        // The range test is inclusive: 90 passes for latitude and 90.1 fails.
        if (!double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var parsed)
            || parsed < min || parsed > max)
        {
            return false;
        }
        value = parsed;
        return true;
    }

    /// <summary>One line under a geofence's name: its shape and extent.</summary>
    private static string Describe(Geofence g) => g.Kind == GeofenceKind.Circle
        ? $"Circle · {g.RadiusMeters:0} m around {g.CenterLat:0.#####}, {g.CenterLng:0.#####}"
        : $"Polygon · {Geo.ParsePolygon(g.PolygonJson)?.Count ?? 0} corners";

    /// <summary>
    /// Runs in a fixed order: rights check, name, centre, radius, optional polygon, then the create
    /// call. Each failed check stops with a message in gfError, and the service is never called.
    /// </summary>
    private async Task AddGeofence()
    {
        // Managing geofences is edit work.
        if (!await Access.RequireEditAsync($"{nameof(SiteSettings)}.{nameof(AddGeofence)}"))
        {
            return;
        }
        // Clear the previous message first so an earlier failure doesn't linger after a later one
        // is fixed.
        gfError = null;
        if (string.IsNullOrWhiteSpace(gfName))
        {
            gfError = "A name is required.";
            return;
        }
        // Both fields are parsed before the fallback below, so unparseable text still fails at the
        // combined check even after the pin fills the value. Typing "abc" as latitude is rejected
        // even when the place has coordinates.
        var latOk = TryCoord(gfLat, -90, 90, out var lat);
        var lngOk = TryCoord(gfLng, -180, 180, out var lng);
        // The place's own pin is the sensible proposal for a geofence anchored on it.
        if (lat is null && editPosition is { } here)
        {
            // The fallback works per coordinate: a typed latitude of 10 with a blank longitude
            // keeps 10 and takes the pin's longitude.
            lat = here.Lat;
        }
        if (lng is null && editPosition is { } originLng)
        {
            lng = originLng.Lng;
        }
        // Rejects unparseable text, and blanks when the place has no pin to fall back on.
        if (!latOk || !lngOk || lat is null || lng is null)
        {
            gfError = "Enter the centre as decimal degrees (or set the place's coordinates first).";
            return;
        }
        // Checked for polygons too, since the stored geofence always carries a centre and radius.
        if (gfRadius < 5)
        {
            gfError = "The radius must be at least 5 m.";
            return;
        }

        // A polygon is one "lat, lng" per line, at least three corners.
        string? polygon = null;
        // A non-blank polygon box turns the geofence into a polygon; its corners are stored as
        // JSON while the centre still comes from the latitude and longitude fields.
        if (!string.IsNullOrWhiteSpace(gfPolygon))
        {
            var corners = new List<double[]>();
            // TrimEntries also strips a trailing carriage return, so pasted Windows line endings
            // parse like plain newlines.
            foreach (var raw in gfPolygon.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Comma, semicolon and space all separate the two numbers, so "59.33, 18.07" gives
                // two parts. A comma decimal like "59,33 18,07" gives four parts and is rejected
                // here, even though TryCoord accepts commas elsewhere.
                var parts = raw.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length != 2
                    || !TryCoord(parts[0], -90, 90, out var cLat) || cLat is null
                    || !TryCoord(parts[1], -180, 180, out var cLng) || cLng is null)
                {
                    gfError = $"Polygon line \"{raw}\" is not a \"lat, lng\" pair.";
                    return;
                }
                // Each corner is stored latitude first.
                corners.Add([cLat.Value, cLng.Value]);
            }
            if (corners.Count < 3)
            {
                gfError = "A polygon needs at least three corners.";
                return;
            }
            // Three corners serialize as an array of two-element arrays such as
            // [[59.33,18.068],[59.331,18.072],[59.329,18.073]]; Describe counts them back through
            // Geo.ParsePolygon.
            polygon = JsonSerializer.Serialize(corners);
        }

        // Only UnauthorizedAccessException becomes a form message; any other exception from the
        // create call passes out of this handler.
        try
        {
            var created = await DataService.CreateGeofenceAsync(new Geofence
            {
                SiteId = Id,
                Name = gfName.Trim(),
                Kind = polygon is null ? GeofenceKind.Circle : GeofenceKind.Polygon,
                CenterLat = lat.Value,
                CenterLng = lng.Value,
                RadiusMeters = gfRadius,
                PolygonJson = polygon,
            }, tenantId);
            // The returned entity is appended so its service-assigned values, such as the Id used
            // for deletes, are kept without a reload.
            geofences.Add(created);
            // The text fields are cleared for the next entry, while the radius keeps its last
            // value.
            gfName = "";
            gfLat = "";
            gfLng = "";
            gfPolygon = "";
            UiErrors.Notify($"Geofence {created.Name} added");
        }
        catch (UnauthorizedAccessException ex)
        {
            gfError = ex.Message;
        }
    }

    /// <summary>
    /// Deletes after the person confirms - from the dialog below, which also names the
    /// fence, rather than on a bare click.
    /// </summary>
    private async Task DeleteGeofence()
    {
        // Guards against a confirm arriving when no delete is pending.
        if (deleteFence == null)
        {
            return;
        }
        if (!await Access.RequireEditAsync($"{nameof(SiteSettings)}.{nameof(DeleteGeofence)}"))
        {
            // Without edit rights the pending delete is simply dropped.
            deleteFence = null;
            return;
        }
        // The local list and the pending fence change only after this call returns.
        await DataService.DeleteGeofenceAsync(deleteFence.Id, tenantId);
        // Removes by reference: deleteFence is the same instance the trash button captured from
        // this list.
        geofences.Remove(deleteFence);
        UiErrors.Notify($"Geofence {deleteFence.Name} deleted");
        deleteFence = null;
    }

    /// <summary>The one save bar of this page: the message, the button, cancel.</summary>
    private RenderFragment SaveBar => bar =>
    {
        // Sequence numbers from 800 upward keep this fragment apart from the ranges the host
        // builders use; it is embedded in both tabs.
        if (!string.IsNullOrEmpty(saveError))
        {
            bar.OpenElement(800, "div");
            bar.AddAttribute(801, "class", "field-error mb-3");
            bar.AddAttribute(802, "role", "alert");
            bar.AddContent(803, saveError);
            bar.CloseElement();
        }
        if (saved)
        {
            bar.AddMarkupContent(804, "<div class=\"mb-3\" role=\"status\" style=\"color:var(--success); font-size:var(--fs-base);\"><i class=\"bi bi-check-circle me-1\" aria-hidden=\"true\"></i>Changes saved.</div>");
        }
        bar.OpenElement(805, "div");
        bar.AddAttribute(806, "class", "d-flex gap-2");
        bar.OpenElement(807, "button");
        bar.AddAttribute(808, "type", "button");
        bar.AddAttribute(809, "class", "btn-accent");
        // The same Save runs from either tab and saves every edit buffer, including the
        // coordinates from the Location tab.
        bar.AddAttribute(810, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        bar.AddContent(811, "Save Changes");
        bar.CloseElement();
        bar.OpenElement(812, "button");
        bar.AddAttribute(813, "type", "button");
        bar.AddAttribute(814, "class", "btn-ghost");
        // Leaves without saving; unsaved edits live only in the buffers and are lost.
        bar.AddAttribute(815, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"/places/{Id}")));
        bar.AddContent(816, "Cancel");
        bar.CloseElement();
        bar.CloseElement();
    };

    private async Task Save()
    {
        if (!await Access.RequireEditAsync($"{nameof(SiteSettings)}.{nameof(Save)}"))
        {
            return;
        }
        // Reset the status before each attempt so an old "saved" or error message never sits next
        // to a new result.
        showValidation = true;
        saveError = null;
        saved = false;
        // The name input lives on the General tab, so switching there makes the now-visible error
        // reachable from the Location tab.
        if (string.IsNullOrWhiteSpace(editName))
        {
            tab = SettingsTab.General;
            return;
        }
        try
        {
            // site is non-null here because the save bar is only rendered inside the tabs, and
            // those are drawn only once a place loaded.
            site!.Name = editName.Trim();
            site.Location = editLocation.Trim();
            site.Description = editDescription.Trim();
            // A null position clears both columns together.
            site.Latitude = editPosition?.Lat;
            site.Longitude = editPosition?.Lng;
            await DataService.UpdateSiteAsync(site);
            saved = true;
            UiErrors.Notify("Place saved");
        }
        catch (Exception ex)
        {
            // The assignments above aren't rolled back if the update throws, so the header and
            // breadcrumb already show the edited name.
            saveError = $"Save failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Empty before the place loads; the last crumb has no link because it is the current page.
    /// </summary>
    private List<BreadcrumbItem> Crumbs => site is null
        ? new List<BreadcrumbItem>()
        : new List<BreadcrumbItem>
        {
            new("Dashboard", "/"),
            new("Places", "/places"),
            new(site.Name, $"/places/{Id}"),
            new("Settings", null)
        };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title is set in every state, including loading and not-found.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Place Settings — Cyrerix")));
        builder.CloseComponent();

        // Three states in order: still loading, loaded but absent, and the form.
        if (!siteLoaded)
        {
            BuildLoading(builder);
        }
        else if (site == null)
        {
            builder.AddMarkupContent(3, "<div class=\"panel text-center py-5\"><i class=\"bi bi-building\" aria-hidden=\"true\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\"></i>\r\n        <div class=\"panel-title mb-1\">Place not found</div>\r\n        <p class=\"text-muted small mb-3\">It may have been deleted, or it belongs to another organisation.</p>\r\n        <a href=\"/places\" class=\"btn-ghost\" style=\"text-decoration:none;\">Back to the places</a></div>");
        }
        else
        {
            BuildHeader(builder, site);
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "row g-4");
            // Only the selected tab's panel is built; the other tab's fields aren't in the tree
            // but their buffers keep their values.
            if (tab == SettingsTab.General)
            {
                BuildGeneralTab(builder);
            }
            else
            {
                BuildLocationTab(builder, site);
            }
            builder.CloseElement();
        }

        // Drawn after the other branches so the confirm dialog follows the page content in the
        // tree.
        if (deleteFence is { } fence)
        {
            BuildDeleteDialog(builder, fence);
        }
    }

    /// <summary>A skeleton bar; one with a label is announced, the others stay silent.</summary>
    private static void Skeleton(RenderTreeBuilder builder, int sequence, string width, string height,
        string? cssClass = null, string? label = null)
    {
        // Parameters sit at fixed offsets 1 to 5 from the given sequence, which is why callers
        // space skeletons 10 apart.
        builder.OpenComponent<SkeletonBlock>(sequence);
        builder.AddComponentParameter(sequence + 1, "Width", width);
        builder.AddComponentParameter(sequence + 2, "Height", height);
        if (cssClass != null)
        {
            builder.AddComponentParameter(sequence + 3, "Class", cssClass);
        }
        if (label != null)
        {
            builder.AddComponentParameter(sequence + 4, "Label", label);
        }
        else
        {
            // Label and Announce use different offsets, so each skeleton sets exactly one of them.
            builder.AddComponentParameter(sequence + 5, "Announce", false);
        }
        builder.CloseComponent();
    }

    /// <summary>Binds a text input's value to a field through the given event.</summary>
    private void BindText(RenderTreeBuilder builder, int sequence, string value, Action<string> setter,
        string eventName = "onchange")
    {
        // FormatValue writes the current text, and CreateBinder passes the old value to the
        // setter, which assigns the new one.
        builder.AddAttribute(sequence, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(sequence + 1, eventName, EventCallback.Factory.CreateBinder(this, setter, value));
        // Tells the renderer that the event updates "value", so the DOM input and the field stay
        // in step during re-renders.
        builder.SetUpdatesAttributeName("value");
    }

    /// <summary>
    /// Mirrors the form's header and first panel so the layout doesn't jump when the data arrives;
    /// sequences 100 to 170 belong to this block only.
    /// </summary>
    private static void BuildLoading(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "mb-3");
        Skeleton(builder, 102, "30%", "0.8rem", label: "Loading the place…");
        builder.CloseElement();

        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "d-flex align-items-center gap-3 mb-4");
        builder.AddAttribute(112, "aria-hidden", "true");
        builder.AddMarkupContent(113, "<span class=\"skeleton\" style=\"width:42px; height:42px; border-radius:50%;\"></span>");
        builder.OpenElement(114, "div");
        builder.AddAttribute(115, "class", "flex-grow-1");
        Skeleton(builder, 120, "35%", "1.4rem");
        Skeleton(builder, 130, "15%", "0.8rem", "mt-2");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "row g-4");
        builder.OpenElement(142, "div");
        builder.AddAttribute(143, "class", "col-12 col-lg-8 col-xl-6");
        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "panel");
        Skeleton(builder, 150, "100%", "2rem");
        Skeleton(builder, 160, "100%", "2rem", "mt-3");
        Skeleton(builder, 170, "100%", "4rem", "mt-3");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildHeader(RenderTreeBuilder builder, Site place)
    {
        builder.OpenComponent<Breadcrumb>(200);
        // Crumbs is built from site, which is non-null whenever the header is drawn.
        builder.AddComponentParameter(201, "Items", Crumbs);
        builder.CloseComponent();

        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "d-flex align-items-center gap-3 mb-4");
        builder.OpenComponent<IconButton>(204);
        builder.AddComponentParameter(205, "Href", $"/places/{Id}");
        builder.AddComponentParameter(206, "Icon", "bi-arrow-left");
        builder.AddComponentParameter(207, "Label", "Back to " + place.Name);
        builder.CloseComponent();
        builder.AddMarkupContent(208, "<div style=\"width:42px; height:42px; border-radius:50%; background:var(--bg-raised); border:1px solid var(--border); display:flex; align-items:center; justify-content:center; flex-shrink:0;\"><i class=\"bi bi-building\" aria-hidden=\"true\" style=\"font-size:1.3rem; color:var(--text-muted);\"></i></div>");
        builder.OpenElement(209, "div");
        builder.AddAttribute(210, "class", "flex-grow-1");
        builder.OpenElement(211, "h4");
        builder.AddAttribute(212, "class", "page-title mb-0");
        builder.AddContent(213, place.Name);
        builder.CloseElement();
        builder.AddMarkupContent(214, "<div class=\"text-muted small\">Place Settings</div>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(220, "div");
        builder.AddAttribute(221, "class", "tab-scroll d-flex mb-3");
        builder.AddAttribute(222, "role", "tablist");
        builder.AddAttribute(223, "aria-label", "Place settings sections");
        builder.AddAttribute(224, "style", "border-bottom:1px solid var(--border);");
        // Tab buttons use offsets up to 8, so they start 10 apart.
        TabButton(builder, 230, SettingsTab.General, "general", "bi-info-circle", "General");
        TabButton(builder, 240, SettingsTab.Location, "location", "bi-geo-alt", "Location");
        builder.CloseElement();
    }

    private void TabButton(RenderTreeBuilder builder, int sequence, SettingsTab which, string key, string icon, string text)
    {
        // The active tab gets the active class and aria-selected true; the other gets false.
        var active = tab == which;
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "type", "button");
        builder.AddAttribute(sequence + 2, "role", "tab");
        builder.AddAttribute(sequence + 3, "id", $"tab-{key}");
        builder.AddAttribute(sequence + 4, "aria-controls", $"panel-{key}");
        builder.AddAttribute(sequence + 5, "class", "tab-btn " + (active ? "active" : ""));
        builder.AddAttribute(sequence + 6, "aria-selected", active ? "true" : "false");
        // Clicking only changes the tab field; the re-render then swaps the panel.
        builder.AddAttribute(sequence + 7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => tab = which));
        builder.AddMarkupContent(sequence + 8, $"<i class=\"bi {icon}\" aria-hidden=\"true\"></i> {text}");
        builder.CloseElement();
    }

    private void BuildGeneralTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "col-12 col-lg-8 col-xl-6");
        builder.AddAttribute(302, "role", "tabpanel");
        builder.AddAttribute(303, "id", "panel-general");
        builder.AddAttribute(304, "aria-labelledby", "tab-general");
        builder.OpenElement(305, "div");
        builder.AddAttribute(306, "class", "panel");

        // The error shows only after a save attempt, so an empty name on first load isn't flagged.
        var nameMissing = showValidation && string.IsNullOrWhiteSpace(editName);
        builder.OpenElement(310, "div");
        builder.AddAttribute(311, "class", "mb-3");
        builder.AddMarkupContent(312, "<label class=\"field-label\" for=\"site-name\">Name <span class=\"text-accent\" aria-hidden=\"true\">*</span></label>");
        builder.OpenElement(313, "input");
        builder.AddAttribute(314, "id", "site-name");
        builder.AddAttribute(315, "class", "field-input");
        builder.AddAttribute(316, "placeholder", "e.g. Headquarters");
        builder.AddAttribute(317, "required", true);
        builder.AddAttribute(318, "aria-required", "true");
        // A null value omits the attribute, so a valid field carries no aria-invalid or
        // aria-describedby at all.
        builder.AddAttribute(319, "aria-invalid", nameMissing ? "true" : null);
        builder.AddAttribute(320, "aria-describedby", nameMissing ? "site-name-error" : null);
        // oninput updates on every keystroke so the required-name error clears as soon as text
        // appears; the other fields bind on change.
        BindText(builder, 321, editName, v => editName = v, "oninput");
        builder.CloseElement();
        if (nameMissing)
        {
            builder.AddMarkupContent(323, "<div class=\"field-error\" id=\"site-name-error\" role=\"alert\">Name is required.</div>");
        }
        builder.CloseElement();

        builder.OpenElement(330, "div");
        builder.AddAttribute(331, "class", "mb-3");
        builder.AddMarkupContent(332, "<label class=\"field-label\" for=\"site-location\">Location <span class=\"text-muted\" style=\"font-weight:400;\">(optional)</span></label>");
        builder.OpenElement(333, "input");
        builder.AddAttribute(334, "id", "site-location");
        builder.AddAttribute(335, "class", "field-input");
        builder.AddAttribute(336, "placeholder", "e.g. 123 Main St");
        BindText(builder, 337, editLocation, v => editLocation = v);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(340, "div");
        builder.AddAttribute(341, "class", "mb-4");
        builder.AddMarkupContent(342, "<label class=\"field-label\" for=\"site-description\">Description <span class=\"text-muted\" style=\"font-weight:400;\">(optional)</span></label>");
        builder.OpenElement(343, "textarea");
        builder.AddAttribute(344, "id", "site-description");
        builder.AddAttribute(345, "class", "field-input");
        builder.AddAttribute(346, "rows", "3");
        builder.AddAttribute(347, "placeholder", "Brief description of this place");
        BindText(builder, 348, editDescription, v => editDescription = v);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddContent(350, SaveBar);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildLocationTab(RenderTreeBuilder builder, Site place)
    {
        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "col-12");
        builder.AddAttribute(402, "role", "tabpanel");
        builder.AddAttribute(403, "id", "panel-location");
        builder.AddAttribute(404, "aria-labelledby", "tab-location");
        builder.OpenElement(405, "div");
        builder.AddAttribute(406, "class", "panel");
        builder.AddMarkupContent(407, "<h5 class=\"text-muted small fw-semibold mb-3\" style=\"text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);\">Coordinates</h5>");
        builder.AddMarkupContent(408, "<p class=\"text-muted x-small mb-3\">Coordinates let rules use sunrise and sunset at this place and anchor geofences.</p>");
        builder.OpenElement(409, "div");
        builder.AddAttribute(410, "class", "mb-3");
        builder.OpenComponent<LocationPicker>(411);
        builder.AddComponentParameter(412, "AriaLabel", "Map to place " + place.Name + " on");
        // Position and PositionChanged give two-way binding on editPosition only; nothing is
        // stored until Save.
        builder.AddComponentParameter(413, "Position", editPosition);
        builder.AddComponentParameter(414, "PositionChanged",
            EventCallback.Factory.Create<ZoneService.GeoPoint?>(this, v => editPosition = v));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddContent(415, SaveBar);
        builder.CloseElement();

        // The geofence panel follows the coordinates panel, inside the same tab panel.
        BuildGeofences(builder);
        builder.CloseElement();
    }

    private void BuildGeofences(RenderTreeBuilder builder)
    {
        builder.OpenElement(500, "div");
        builder.AddAttribute(501, "class", "row mt-4");
        builder.OpenElement(502, "div");
        builder.AddAttribute(503, "class", "col-12 col-lg-8 col-xl-6");
        builder.OpenElement(504, "div");
        builder.AddAttribute(505, "class", "panel");
        builder.AddMarkupContent(506, "<h5 class=\"text-muted small fw-semibold mb-3\" style=\"text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);\">Geofences</h5>");
        builder.AddMarkupContent(507, "<p class=\"text-muted x-small mb-3\">Circular areas that rules can test people against (\"inside the yard\", \"left the depot\").</p>");

        // Three states: skeleton while loading, an empty note, or the list with a delete button
        // per entry.
        if (!geofencesLoaded)
        {
            builder.OpenElement(510, "div");
            builder.AddAttribute(511, "class", "mb-3");
            builder.AddAttribute(512, "aria-busy", "true");
            Skeleton(builder, 520, "100%", "2.2rem", label: "Loading the geofences…");
            Skeleton(builder, 530, "100%", "2.2rem", "mt-2");
            builder.CloseElement();
        }
        else if (geofences.Count == 0)
        {
            builder.AddMarkupContent(540, "<div class=\"text-muted small mb-3\">No geofences for this place yet.</div>");
        }
        else
        {
            builder.OpenElement(550, "ul");
            builder.AddAttribute(551, "class", "list-unstyled mb-3");
            // Each item reuses sequences 552 to 566, so entries are matched by position in the
            // list.
            foreach (var g in geofences)
            {
                builder.OpenElement(552, "li");
                builder.AddAttribute(553, "class", "d-flex align-items-center justify-content-between py-2");
                builder.AddAttribute(554, "style", "border-bottom:1px solid var(--border);");
                builder.OpenElement(555, "div");
                builder.OpenElement(556, "div");
                builder.AddAttribute(557, "style", "font-weight:500;");
                builder.AddContent(558, g.Name);
                builder.CloseElement();
                builder.OpenElement(559, "div");
                builder.AddAttribute(560, "class", "text-muted x-small");
                builder.AddContent(561, Describe(g));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenComponent<IconButton>(562);
                builder.AddComponentParameter(563, "Icon", "bi-trash");
                builder.AddComponentParameter(564, "Label", "Delete geofence " + g.Name);
                builder.AddComponentParameter(565, "Danger", true);
                // Clicking only marks the fence; deletion waits for the dialog's confirm.
                builder.AddComponentParameter(566, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => deleteFence = g));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(570, "div");
        builder.AddAttribute(571, "class", "row g-2");

        builder.OpenElement(572, "div");
        builder.AddAttribute(573, "class", "col-12");
        builder.AddMarkupContent(574, "<label class=\"field-label\" for=\"gf-name\">Name</label>");
        builder.OpenElement(575, "input");
        builder.AddAttribute(576, "id", "gf-name");
        builder.AddAttribute(577, "class", "field-input");
        builder.AddAttribute(578, "placeholder", "e.g. Yard");
        BindText(builder, 579, gfName, v => gfName = v);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(582, "div");
        builder.AddAttribute(583, "class", "col-4");
        builder.AddMarkupContent(584, "<label class=\"field-label\" for=\"gf-lat\">Latitude</label>");
        builder.OpenElement(585, "input");
        builder.AddAttribute(586, "id", "gf-lat");
        builder.AddAttribute(587, "class", "field-input");
        builder.AddAttribute(588, "inputmode", "decimal");
        // The placeholders show the place's own coordinates, which AddGeofence uses when these
        // boxes are left blank.
        builder.AddAttribute(589, "placeholder", PlaceCoord(editPosition?.Lat));
        BindText(builder, 590, gfLat, v => gfLat = v);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(593, "div");
        builder.AddAttribute(594, "class", "col-4");
        builder.AddMarkupContent(595, "<label class=\"field-label\" for=\"gf-lng\">Longitude</label>");
        builder.OpenElement(596, "input");
        builder.AddAttribute(597, "id", "gf-lng");
        builder.AddAttribute(598, "class", "field-input");
        builder.AddAttribute(599, "inputmode", "decimal");
        builder.AddAttribute(600, "placeholder", PlaceCoord(editPosition?.Lng));
        BindText(builder, 601, gfLng, v => gfLng = v);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(604, "div");
        builder.AddAttribute(605, "class", "col-4");
        builder.AddMarkupContent(606, "<label class=\"field-label\" for=\"gf-r\">Radius (m)</label>");
        builder.OpenElement(607, "input");
        builder.AddAttribute(608, "id", "gf-r");
        builder.AddAttribute(609, "class", "field-input");
        builder.AddAttribute(610, "type", "number");
        builder.AddAttribute(611, "inputmode", "numeric");
        builder.AddAttribute(612, "min", "5");
        builder.AddAttribute(613, "max", "100000");
        // The radius is bound as an int in the invariant culture. AddGeofence enforces the 5 m
        // minimum itself; min and max here act only in the browser.
        builder.AddAttribute(614, "value", BindConverter.FormatValue(gfRadius, CultureInfo.InvariantCulture));
        builder.AddAttribute(615, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => gfRadius = v, gfRadius, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(620, "div");
        builder.AddAttribute(621, "class", "col-12");
        builder.AddMarkupContent(622, "<label class=\"field-label\" for=\"gf-poly\">Polygon corners <span class=\"text-muted fw-normal\">(optional; one \"lat, lng\" per line, at least three; replaces the circle)</span></label>");
        builder.OpenElement(623, "textarea");
        builder.AddAttribute(624, "id", "gf-poly");
        builder.AddAttribute(625, "class", "field-input");
        builder.AddAttribute(626, "rows", "3");
        builder.AddAttribute(627, "style", "font-family:var(--font-mono); font-size:var(--fs-sm);");
        builder.AddAttribute(628, "placeholder", "59.3300, 18.0680&#10;59.3310, 18.0720&#10;59.3290, 18.0730");
        BindText(builder, 629, gfPolygon, v => gfPolygon = v);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        if (!string.IsNullOrEmpty(gfError))
        {
            builder.OpenElement(640, "div");
            builder.AddAttribute(641, "class", "field-error mt-2");
            builder.AddAttribute(642, "role", "alert");
            builder.AddContent(643, gfError);
            builder.CloseElement();
        }

        builder.OpenElement(650, "button");
        builder.AddAttribute(651, "type", "button");
        builder.AddAttribute(652, "class", "btn-ghost mt-3");
        // Add stays disabled until the load finishes, because the load callback replaces the whole
        // list and would drop a geofence appended before it.
        builder.AddAttribute(653, "disabled", !geofencesLoaded);
        builder.AddAttribute(654, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddGeofence));
        builder.AddMarkupContent(655, "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i>Add geofence");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildDeleteDialog(RenderTreeBuilder builder, Geofence fence)
    {
        builder.OpenComponent<ConfirmDialog>(700);
        builder.AddComponentParameter(701, "Title", "Delete geofence?");
        builder.AddComponentParameter(702, "ConfirmText", "Delete");
        // Confirm runs DeleteGeofence, which reads the pending fence from deleteFence, not from
        // this parameter.
        builder.AddComponentParameter(703, "OnConfirm", EventCallback.Factory.Create(this, DeleteGeofence));
        // Cancel only clears the pending fence, and the dialog disappears on the next render.
        builder.AddComponentParameter(704, "OnCancel", EventCallback.Factory.Create(this, () => deleteFence = null));
        // The body names the fence captured when the dialog was built.
        builder.AddAttribute(705, "ChildContent", (RenderFragment)(body =>
        {
            body.AddMarkupContent(706, "Rules that test ");
            body.OpenElement(707, "strong");
            body.AddContent(708, fence.Name);
            body.CloseElement();
            body.AddMarkupContent(709, " stop matching until they are pointed at another geofence.");
        }));
        builder.CloseComponent();
    }
}
