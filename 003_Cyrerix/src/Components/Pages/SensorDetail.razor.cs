/*
 * Interactive page for one sensor of the signed-in user's tenant. Loading starts after the first
 * render: OnAfterRenderAsync reads the tenant claim and edit rights, subscribes to sensor updates,
 * reconnects and a 30-second timer, and then calls LoadAll. LoadAll fetches the sensor first and
 * then starts its zone name, its 24-hour history and its latest readings together through the
 * SectionLoader. The sections fill fields and set loaded flags, and BuildRenderTree shows
 * skeletons until the flags are set. Updates for this sensor go through LiveRefresh to
 * RefreshLive, a route change to another sensor resets the fields and loads again, and Dispose
 * removes the subscriptions.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Detection;

namespace Cyrerix.Components.Pages;

/// <summary>
/// The page of one sensor: its header with place, zone and settings links, then what the
/// sensor is for. A camera shows its live video or newest picture and the images of the last
/// 24 hours, whose ticks open each picture; an output shows its control and command history;
/// any other sensor shows its value, the 24-hour chart, its thresholds and its latest readings.
/// </summary>
[Authorize]
[Route("/sensors/{Id:int}")]
[SensorDetail.InteractiveServerRenderMode]
public class SensorDetail : ComponentBase, IDisposable
{
    /// <summary>
    /// Route value from /sensors/{Id}; when it changes on the same instance, OnParametersSetAsync
    /// reloads.
    /// </summary>
    [Parameter] public int Id { get; set; }

    [Inject] private ILogger<SensorDetail> Log { get; set; } = default!;
    [Inject] private UiErrors UiErrors { get; set; } = default!;
    [Inject] private ReconnectNotifier ReconnectNotifier { get; set; } = default!;
    [Inject] private SensorUpdateService UpdateService { get; set; } = default!;
    [Inject] private TenantAccess Access { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private TenantClock Clock { get; set; } = default!;
    [Inject] private SensorDataService DataService { get; set; } = default!;
    [Inject] private ZoneService Zones { get; set; } = default!;
    [Inject] private IDetectionStore DetectionStore { get; set; } = default!;

    /// <summary>
    /// Only the first page of this size is loaded; readingTotal tells how many exist beyond it.
    /// </summary>
    private const int ReadingsPageSize = 20;

    private Sensor? sensor;
    private string? zoneName;
    /// <summary>
    /// With sensorLoaded true, a null sensor means not found rather than still loading.
    /// historyLoaded serves both the camera strip and the readings chart, because a page shows only
    /// one of them.
    /// </summary>
    private bool sensorLoaded, historyLoaded, readingsLoaded;
    /// <summary>
    /// Zero until OnAfterRenderAsync reads the tenant_id claim; it also stays zero if the claim is
    /// missing or not a number.
    /// </summary>
    private int tenantId;
    /// <summary>
    /// The Id that LoadAll last started for; zero before the first load.
    /// </summary>
    private int loadedId;
    /// <summary>
    /// Gates the settings link and the thresholds card, and is passed to the output control.
    /// </summary>
    private bool canEdit;

    // Non-visual sensors: the 10-minute buckets of the last 24 hours and the newest readings.
    private List<ReadingBucket> buckets = [];
    private List<SensorReading> readings = [];
    /// <summary>
    /// Maps a reading's id to its normalized event id; only a reading with an entry gets a details
    /// link.
    /// </summary>
    private Dictionary<int, int> readingNormalizedIds = [];
    /// <summary>
    /// Count of all readings of the sensor, compared with readings.Count for the "Showing x of y"
    /// line.
    /// </summary>
    private int readingTotal;

    // Cameras: the pictures of the last 24 hours, and the one opened from a tick, if any.
    private SnapshotStrip strip = SnapshotStrip.Empty;
    /// <summary>
    /// When set, the camera panel shows this stored picture instead of the live view or the latest
    /// picture.
    /// </summary>
    private int? openImageId;
    /// <summary>
    /// Detections reported by the open picture's CameraSnapshot; null until it reports, and again
    /// after a change of picture.
    /// </summary>
    private StoredDetections? openDetections;
    /// <summary>
    /// Whether boxes are drawn; it is kept when moving between pictures.
    /// </summary>
    private bool showBoxes = true;

    /// <summary>
    /// Created in OnInitialized, so it exists before the first render and for Dispose.
    /// </summary>
    private SectionLoader sections = default!;
    /// <summary>
    /// Null until the first render's setup; the update event and the timer both ask it for a
    /// refresh instead of calling RefreshLive directly.
    /// </summary>
    private LiveRefresh? _live;
    /// <summary>
    /// Its callback runs on a thread-pool thread and only passes a request to _live.
    /// </summary>
    private Timer? _tick;

    private const string LoadingMarkup =
        "<div role=\"status\" aria-busy=\"true\"><span class=\"visually-hidden\">Loading…</span>\r\n" +
        "        <div class=\"d-flex align-items-center gap-3 mb-4\" aria-hidden=\"true\"><span class=\"skeleton\" style=\"width:42px; height:42px; border-radius:50%;\"></span>\r\n" +
        "            <div class=\"flex-grow-1\"><span class=\"skeleton\" style=\"width:30%; height:1.5rem; margin-bottom:0.5rem;\"></span>\r\n" +
        "                <span class=\"skeleton skeleton-text\" style=\"width:45%;\"></span></div></div>\r\n" +
        "        <div class=\"row g-3 mb-4\" aria-hidden=\"true\"><div class=\"col-12 col-xl-4\"><span class=\"skeleton\" style=\"width:100%; height:10rem;\"></span></div>\r\n" +
        "            <div class=\"col-12 col-xl-8\"><span class=\"skeleton\" style=\"width:100%; height:10rem;\"></span></div></div></div>";

    private const string NotFoundMarkup =
        "<div class=\"panel text-center py-5\"><i class=\"bi bi-cpu\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\" aria-hidden=\"true\"></i>\r\n" +
        "        <h4 class=\"panel-title mb-1\">Sensor not found</h4>\r\n" +
        "        <p class=\"text-muted small mb-3\">It may have been deleted, or it belongs to another organisation.</p>\r\n" +
        "        <a href=\"/sensors\" class=\"btn-ghost\" style=\"text-decoration:none;\">Back to the sensors</a></div>";

    private const string SeparatorMarkup = "<span aria-hidden=\"true\">&nbsp;·&nbsp;</span>";

    private const string SectionTitleStyle = "text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);";

    private List<BreadcrumbItem> Crumbs
    {
        get
        {
            // Until the sensor is known, the trail ends in a placeholder; once loading has
            // finished without a sensor, it reads Not Found.
            if (sensor is null)
                return new() { new("Dashboard", "/"), new("Sensors", "/sensors"), new(sensorLoaded ? "Not Found" : "Sensor") };
            var crumbs = new List<BreadcrumbItem> { new("Dashboard", "/"), new("Places", "/places") };
            // Place and zone crumbs appear only when the sensor has a site and its zone name was
            // found.
            if (sensor.Site is { } site)
                crumbs.Add(new(site.Name, $"/places/{site.Id}"));
            if (zoneName != null)
                crumbs.Add(new(zoneName, $"/places/{sensor.SiteId}/zones/{sensor.ZoneId}"));
            crumbs.Add(new(sensor.Name));
            return crumbs;
        }
    }

    /// <summary>
    /// Both are false while the sensor is null, so anything that tests them must run after
    /// LoadSensor.
    /// </summary>
    private bool Visual => sensor != null && SensorMeta.IsVisual(sensor.Type);
    private bool Output => sensor != null && OutputCatalog.IsOutput(sensor.Type);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, (sensor?.Name ?? "Sensor") + " — Cyrerix")));
        builder.CloseComponent();

        builder.OpenComponent<Breadcrumb>(3);
        builder.AddComponentParameter(4, "Items", Crumbs);
        builder.CloseComponent();

        // Everything on the page depends on the sensor, so only the skeleton shows until it is in.
        if (!sensorLoaded)
        {
            // Sequence numbers mark each call site for the render diff; every branch and helper
            // uses its own fixed numbers, and a new call needs one not used elsewhere in the tree.
            builder.AddMarkupContent(5, LoadingMarkup);
            return;
        }

        // Reached with sensorLoaded true, a null sensor means the lookup found nothing for this id
        // and tenant.
        if (sensor is null)
        {
            builder.AddMarkupContent(6, NotFoundMarkup);
            return;
        }

        RenderHeader(builder, sensor);

        // Visual is tested first, so a camera never shows the value panel or readings. An output
        // gets value and chart, then control and command history in place of thresholds and
        // readings.
        if (Visual)
            RenderCamera(builder, sensor);
        else
        {
            RenderValueAndHistory(builder, sensor);
            if (Output)
                RenderOutput(builder, sensor);
            else
            {
                // The thresholds card edits the sensor, so only those who may edit it see it.
                if (canEdit && SensorMeta.SupportsLimits(sensor.Type))
                {
                    builder.OpenComponent<SensorThresholds>(7);
                    // The key ties the card to the sensor id, so moving to another sensor creates
                    // a fresh card instead of reusing one that holds the previous sensor's state.
                    builder.SetKey(sensor.Id);
                    builder.AddComponentParameter(8, "Sensor", sensor);
                    builder.AddComponentParameter(9, "TenantId", tenantId);
                    builder.CloseComponent();
                }
                RenderReadings(builder, sensor);
            }
        }
    }

    private void RenderHeader(RenderTreeBuilder builder, Sensor s)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "d-flex align-items-center gap-3 mb-4");

        builder.OpenComponent<IconButton>(102);
        // Back goes to the sensor's place when it has one, otherwise to the sensor list.
        builder.AddComponentParameter(103, "Href", s.SiteId is { } siteId ? $"/places/{siteId}" : "/sensors");
        builder.AddComponentParameter(104, "Icon", "bi-arrow-left");
        builder.AddComponentParameter(105, "Label", "Back to " + (s.Site?.Name ?? "the sensors"));
        builder.CloseComponent();

        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "style", "width:42px; height:42px; border-radius:50%; background:var(--bg-raised); border:1px solid var(--border); display:flex; align-items:center; justify-content:center; flex-shrink:0;");
        builder.AddAttribute(108, "aria-hidden", "true");
        builder.OpenElement(109, "i");
        builder.AddAttribute(110, "class", "bi " + SensorMeta.GetCategoryIcon(s.Type));
        builder.AddAttribute(111, "style", "font-size:1.3rem; color:var(--text-muted);");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "flex-grow-1");
        builder.AddAttribute(114, "style", "min-width:0;");

        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "d-flex align-items-center gap-2 flex-wrap");
        builder.OpenElement(117, "h4");
        builder.AddAttribute(118, "class", "page-title mb-0");
        builder.AddContent(119, s.Name);
        builder.CloseElement();
        builder.OpenElement(120, "span");
        builder.AddAttribute(121, "class", "type-chip");
        builder.AddContent(122, SensorMeta.GetName(s.Type));
        builder.CloseElement();
        builder.OpenComponent<StatusBadge>(123);
        builder.AddComponentParameter(124, "Sensor", (SensorStatus?)s.Status);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "text-muted small mt-1");
        if (s.Site is { } site)
        {
            builder.OpenElement(127, "a");
            builder.AddAttribute(128, "href", $"/places/{site.Id}");
            builder.AddAttribute(129, "style", "color:var(--text-muted); text-decoration:none;");
            builder.AddMarkupContent(130, "<i class=\"bi bi-building me-1\" aria-hidden=\"true\"></i>");
            builder.AddContent(131, site.Name);
            builder.CloseElement();
            builder.AddMarkupContent(132, SeparatorMarkup);
        }
        if (zoneName != null)
        {
            builder.OpenElement(133, "a");
            builder.AddAttribute(134, "href", $"/places/{s.SiteId}/zones/{s.ZoneId}");
            builder.AddAttribute(135, "style", "color:var(--text-muted); text-decoration:none;");
            builder.AddMarkupContent(136, "<i class=\"bi bi-bounding-box me-1\" aria-hidden=\"true\"></i>");
            builder.AddContent(137, zoneName);
            builder.CloseElement();
            builder.AddMarkupContent(138, SeparatorMarkup);
        }
        builder.AddMarkupContent(139, "<i class=\"bi bi-clock me-1\" aria-hidden=\"true\"></i>Last seen ");
        // This text ages without new data; the 30-second timer's refresh re-renders it.
        builder.AddContent(140, DisplayHelpers.FormatLastSeen(s.LastSeen, Clock));
        builder.CloseElement();

        if (!string.IsNullOrEmpty(s.Description))
        {
            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "text-muted small");
            builder.AddContent(143, s.Description);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Sensor settings need an editor, so the link shows only to those who may open them.
        if (canEdit)
        {
            builder.OpenComponent<IconButton>(144);
            builder.AddComponentParameter(145, "Href", $"/sensors/{Id}/settings");
            builder.AddComponentParameter(146, "Icon", "bi-gear");
            builder.AddComponentParameter(147, "Label", "Settings for " + s.Name);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>The small caps title of a panel; the titles are fixed words, not user text.</summary>
    private static string SectionTitle(string title) =>
        "<h5 class=\"text-muted fw-semibold mb-3\" style=\"" + SectionTitleStyle + "\">" + title + "</h5>";

    // ----- camera ---------------------------------------------------------

    private void RenderCamera(RenderTreeBuilder builder, Sensor s)
    {
        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "row g-3 mb-4");

        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "col-12 col-xl-8");
        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "panel");

        // An opened picture takes the place of the live or latest view until CloseImage clears
        // openImageId.
        if (openImageId is { } imageId)
        {
            RenderOpenImage(builder, s, imageId);
        }
        else if (s.Type == SensorType.LiveCamera)
        {
            builder.AddMarkupContent(206, SectionTitle("Live"));
            builder.OpenComponent<LiveCameraPlayer>(210);
            // Keyed by sensor id, so another camera gets its own player instead of retargeting the
            // old one.
            builder.SetKey(s.Id);
            builder.AddComponentParameter(211, "SensorId", s.Id);
            builder.AddComponentParameter(212, "Label", "Live video of " + s.Name);
            builder.AddComponentParameter(213, "Style", "width:100%; aspect-ratio:16/9;");
            builder.CloseComponent();
        }
        else
        {
            builder.AddMarkupContent(214, SectionTitle("Latest picture"));
            builder.OpenComponent<LiveSnapshotImage>(218);
            builder.AddComponentParameter(219, "SensorId", s.Id);
            builder.AddComponentParameter(220, "Alt", "Latest picture of " + s.Name);
            builder.AddComponentParameter(221, "Fit", DetectionFit.Contain);
            builder.AddComponentParameter(222, "Style", "width:100%; aspect-ratio:16/9; object-fit:contain; display:block;");
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(223, "div");
        builder.AddAttribute(224, "class", "col-12 col-xl-4");
        builder.OpenElement(225, "div");
        builder.AddAttribute(226, "class", "panel sensor-history");
        builder.AddMarkupContent(227, SectionTitle("Images, last 24 hours"));
        if (!historyLoaded)
        {
            builder.OpenComponent<SkeletonBlock>(231);
            builder.AddComponentParameter(232, "Height", "70px");
            builder.AddComponentParameter(233, "Label", "Loading images…");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<SensorHistoryChart>(234);
            builder.AddComponentParameter(235, "Type", s.Type);
            builder.AddComponentParameter(236, "Unit", s.Unit);
            builder.AddComponentParameter(237, "Name", s.Name);
            builder.AddComponentParameter(238, "HasLimits", s.HasLimits);
            builder.AddComponentParameter(239, "Hours", strip.Hours);
            // The hour's ticks come from the pictures already loaded for the strip.
            builder.AddComponentParameter(240, "LoadSnapshots", (Func<DateTime, Task<List<SnapshotTick>>>)(h => Task.FromResult(strip.TicksIn(h, false))));
            // Opening a tick only sets openImageId; the re-render that follows the event callback
            // shows the picture.
            builder.AddComponentParameter(241, "OnOpenSnapshot", EventCallback.Factory.Create<int>(this, OpenImage));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderOpenImage(RenderTreeBuilder builder, Sensor s, int imageId)
    {
        var frames = strip.Frames;
        // A negative index means the picture is not among the strip's frames; then no time is
        // shown and both arrows are disabled.
        var index = strip.IndexOf(imageId, false);

        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "d-flex align-items-center gap-2 mb-3");
        builder.OpenElement(302, "h5");
        builder.AddAttribute(303, "class", "text-muted fw-semibold mb-0 flex-grow-1");
        builder.AddAttribute(304, "style", SectionTitleStyle);
        builder.AddContent(305, "Picture");
        if (index >= 0)
        {
            builder.AddContent(306, " · ");
            builder.OpenElement(307, "time");
            builder.AddAttribute(308, "datetime", frames[index].Timestamp.ToString("o"));
            builder.AddContent(309, DisplayHelpers.Timestamp(frames[index].Timestamp, Clock));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenComponent<IconButton>(310);
        builder.AddComponentParameter(311, "Icon", "bi-chevron-left");
        builder.AddComponentParameter(312, "Label", "Earlier picture");
        // Disabled at index 0 or below, so the click's index - 1 is reached only for index 1 or
        // more.
        builder.AddComponentParameter(313, "Disabled", index <= 0);
        // The lambdas capture frames and index from this render; each render creates new ones with
        // current values.
        builder.AddComponentParameter(314, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenImage(frames[index - 1].Id)));
        builder.CloseComponent();
        builder.OpenComponent<IconButton>(315);
        builder.AddComponentParameter(316, "Icon", "bi-chevron-right");
        builder.AddComponentParameter(317, "Label", "Later picture");
        // Disabled at the last frame or when the picture is not found, so index + 1 stays within
        // the frames.
        builder.AddComponentParameter(318, "Disabled", index < 0 || index >= frames.Count - 1);
        builder.AddComponentParameter(319, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenImage(frames[index + 1].Id)));
        builder.CloseComponent();

        builder.OpenElement(320, "button");
        builder.AddAttribute(321, "type", "button");
        builder.AddAttribute(322, "class", "btn-ghost");
        builder.AddAttribute(323, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseImage));
        builder.AddMarkupContent(324, "<i class=\"bi bi-x-lg me-1\" aria-hidden=\"true\"></i>");
        builder.AddContent(325, s.Type == SensorType.LiveCamera ? "Back to live" : "Back to latest");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<CameraSnapshot>(326);
        builder.AddComponentParameter(327, "ImageId", (int?)imageId);
        builder.AddComponentParameter(328, "LoadDetections", true);
        builder.AddComponentParameter(329, "ShowDetections", showBoxes);
        builder.AddComponentParameter(330, "Alt", "Picture of " + s.Name);
        builder.AddComponentParameter(331, "Style", "width:100%; display:block;");
        // What the snapshot finds is handed back here and fills openDetections for the toggle
        // below.
        builder.AddComponentParameter(332, "OnDetections", EventCallback.Factory.Create<StoredDetections?>(this, d => openDetections = d));
        builder.CloseComponent();

        // The toggle appears only once the picture has reported at least one detection.
        if (openDetections is { Items.Count: > 0 } detections)
        {
            builder.OpenComponent<DetectionToggle>(333);
            builder.AddComponentParameter(334, "Summary", DetectionDisplay.Summary(detections.Items));
            builder.AddComponentParameter(335, "Class", "mt-2");
            builder.AddComponentParameter(336, "Show", showBoxes);
            builder.AddComponentParameter(337, "ShowChanged", EventCallback.Factory.Create<bool>(this, v => showBoxes = v));
            builder.CloseComponent();
        }
    }

    private void OpenImage(int imageId)
    {
        // Reopening the same picture returns early, so its reported detections are not cleared.
        if (openImageId == imageId) return;
        openImageId = imageId;
        // The new picture reports its own detections once looked up.
        openDetections = null;
    }

    private void CloseImage()
    {
        // Both are cleared, so the panel returns to the live or latest view and no stale toggle
        // remains.
        openImageId = null;
        openDetections = null;
    }

    // ----- value and 24-hour chart --------------------------------------------

    private void RenderValueAndHistory(RenderTreeBuilder builder, Sensor s)
    {
        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "row g-3 mb-4");

        builder.OpenElement(402, "div");
        builder.AddAttribute(403, "class", "col-12 col-xl-4");
        builder.OpenElement(404, "div");
        builder.AddAttribute(405, "class", "panel h-100");
        // An output's state is shown in the same panel as another sensor's current value.
        builder.AddMarkupContent(406, SectionTitle(Output ? "State" : "Current value"));
        builder.OpenElement(410, "div");
        builder.AddAttribute(411, "style", "font-family:var(--font-mono); font-size:2.2rem; font-weight:700; line-height:1.1; color:var(--text-primary);");
        // The CSS class is chosen from type, value, status and limits, so the value is styled by
        // its state.
        builder.AddAttribute(412, "class", DisplayHelpers.SensorValueClass(s.Type, s.CurrentValue, s.Status, "", s.HasLimits));
        builder.AddContent(413, s.FormatValue());
        builder.CloseElement();
        builder.OpenElement(414, "div");
        builder.AddAttribute(415, "class", "text-muted x-small mt-2");
        builder.AddAttribute(416, "style", "font-family:var(--font-mono);");
        builder.AddMarkupContent(417, "<i class=\"bi bi-clock me-1\" aria-hidden=\"true\"></i>");
        builder.OpenElement(418, "time");
        // The datetime attribute uses the round-trip "o" format; the visible text uses the tenant
        // clock.
        builder.AddAttribute(419, "datetime", s.LastSeen.ToString("o"));
        builder.AddContent(420, DisplayHelpers.Timestamp(s.LastSeen, Clock));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(421, "div");
        builder.AddAttribute(422, "class", "col-12 col-xl-8");
        builder.OpenElement(423, "div");
        builder.AddAttribute(424, "class", "panel h-100 sensor-history");
        builder.AddMarkupContent(425, SectionTitle("Last 24 hours"));
        if (!historyLoaded)
        {
            builder.OpenComponent<SkeletonBlock>(429);
            builder.AddComponentParameter(430, "Height", "70px");
            builder.AddComponentParameter(431, "Label", "Loading readings…");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<SensorHistoryChart>(432);
            builder.AddComponentParameter(433, "Type", s.Type);
            builder.AddComponentParameter(434, "Unit", s.Unit);
            builder.AddComponentParameter(435, "Name", s.Name);
            builder.AddComponentParameter(436, "HasLimits", s.HasLimits);
            builder.AddComponentParameter(437, "Readings", buckets);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    // ----- outputs --------------------------------------------------------

    private void RenderOutput(RenderTreeBuilder builder, Sensor s)
    {
        builder.OpenElement(500, "div");
        builder.AddAttribute(501, "class", "panel mb-4");
        builder.AddMarkupContent(502, SectionTitle("Control"));
        builder.OpenComponent<DeviceControl>(506);
        builder.SetKey(s.Id);
        builder.AddComponentParameter(507, "Sensor", s);
        builder.AddComponentParameter(508, "TenantId", tenantId);
        // canEdit is passed on, so the control itself decides what a viewer may change.
        builder.AddComponentParameter(509, "CanEdit", (bool?)canEdit);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(510, "<h5 class=\"section-title\">Command History</h5>");
        builder.OpenElement(511, "div");
        builder.AddAttribute(512, "class", "panel p-0 overflow-hidden mb-4");
        builder.OpenComponent<DeviceCommandHistory>(513);
        // Keyed by sensor id, so another sensor's history starts afresh.
        builder.SetKey(s.Id);
        builder.AddComponentParameter(514, "SensorId", s.Id);
        builder.AddComponentParameter(515, "TenantId", tenantId);
        builder.CloseComponent();
        builder.CloseElement();
    }

    // ----- readings -------------------------------------------------------

    private void RenderReadings(RenderTreeBuilder builder, Sensor s)
    {
        // Computed once for the whole table; whether values format as measurements depends on the
        // type and on limits.
        var measuring = SensorMeta.IsMeasuring(s.Type, s.HasLimits);

        builder.AddMarkupContent(600, "<h5 class=\"section-title\">Latest Readings</h5>");
        builder.OpenElement(601, "div");
        // The unpadded table layout serves both the loading and the filled state; only the empty
        // message keeps the panel's padding.
        builder.AddAttribute(602, "class", "panel mb-4 " + (!readingsLoaded || readings.Count > 0 ? "p-0 overflow-hidden" : ""));
        // The empty message appears only after loading, so a slow load shows skeleton rows instead
        // of "no readings".
        if (readingsLoaded && readings.Count == 0)
        {
            builder.AddMarkupContent(603, "<p class=\"text-muted small mb-0\">No readings yet. They appear here once this sensor starts reporting.</p>");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(604, "table");
        builder.AddAttribute(605, "class", "data-table responsive mb-0");
        builder.AddMarkupContent(606, "<thead><tr><th>Time</th><th>Value</th><th><span class=\"visually-hidden\">Actions</span></th></tr></thead>");
        builder.OpenElement(607, "tbody");
        // While loading, readings is empty, so only the five skeleton rows appear.
        if (!readingsLoaded)
        {
            builder.OpenComponent<SkeletonRows>(608);
            builder.AddComponentParameter(609, "Columns", 3);
            builder.AddComponentParameter(610, "Rows", 5);
            builder.CloseComponent();
        }
        foreach (var reading in readings)
        {
            int? nid = readingNormalizedIds.TryGetValue(reading.Id, out var normalizedId) ? normalizedId : null;

            builder.OpenElement(611, "tr");
            builder.OpenElement(612, "td");
            builder.AddAttribute(613, "data-label", "Time");
            builder.OpenElement(614, "time");
            builder.AddAttribute(615, "class", "text-muted small");
            builder.AddAttribute(616, "datetime", reading.Timestamp.ToString("o"));
            builder.AddContent(617, DisplayHelpers.Timestamp(reading.Timestamp, Clock));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(618, "td");
            builder.AddAttribute(619, "data-label", "Value");
            builder.AddAttribute(620, "style", "font-family:var(--font-mono);");
            // The reading's own unit wins; the sensor's unit fills in when the reading has none.
            builder.AddContent(621, SensorMeta.FormatValue(s.Type, reading.Value, reading.Unit ?? s.Unit, measuring));
            builder.CloseElement();

            builder.OpenElement(622, "td");
            builder.AddAttribute(623, "style", "text-align:right; width:1%;");
            if (nid.HasValue)
            {
                builder.OpenComponent<DetailsLink>(624);
                builder.AddComponentParameter(625, "Href", $"/events/n/{nid}");
                builder.AddComponentParameter(626, "Label", "View event details");
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // With 20 rows loaded and readingTotal 57, this shows "Showing 20 of 57 readings"; with 57
        // or fewer it is hidden.
        if (readingsLoaded && readingTotal > readings.Count)
        {
            builder.OpenElement(627, "div");
            builder.AddAttribute(628, "class", "text-center py-2");
            builder.AddAttribute(629, "style", "border-top:1px solid var(--border);");
            builder.OpenElement(630, "span");
            builder.AddAttribute(631, "class", "text-muted x-small");
            builder.AddContent(632, $"Showing {readings.Count} of {readingTotal} readings");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    // ----- loading --------------------------------------------------------

    protected override void OnInitialized() =>
        sections = new SectionLoader(nameof(SensorDetail), Log, a => InvokeAsync(() => { a(); StateHasChanged(); }), UiErrors.Report);

    /// <summary>
    /// firstRender is true only once per instance, so subscriptions and the timer are set up a
    /// single time.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Loading starts after the first render, once; tenantId stays 0 until the claim is read.
        if (!firstRender || tenantId != 0) return;

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // A missing or non-numeric claim leaves tenantId at 0, and the loads then run with tenant
        // 0.
        tenantId = int.TryParse(authState.User.FindFirst("tenant_id")?.Value, out var tid) ? tid : 0;
        canEdit = await Access.CanEditAsync();

        _live = new LiveRefresh(RefreshLive, ex => UiErrors.Report(ex, "Live refresh"));
        // Removed again in Dispose, or the services keep this page alive after navigation.
        UpdateService.SensorUpdated += OnUpdate;
        // After a circuit reconnect, the whole page loads again, zone included.
        ReconnectNotifier.OnReconnected += Reload;
        // "Last seen" ages without an update, so a tick every 30 seconds asks for a refresh as well.
        _tick = new Timer(_ => _live?.Request(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));

        // The subscriptions come before the first load, so an update arriving during it still asks
        // for a refresh.
        await LoadAll();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Another sensor on the same page instance (a link from sensor to sensor) loads afresh;
        // the first load runs after the first render.
        if (tenantId != 0 && loadedId != 0 && loadedId != Id)
        {
            // Clearing these fields puts the page back in its loading state, so the next render
            // shows skeletons instead of the old sensor's data.
            sensor = null;
            sensorLoaded = historyLoaded = readingsLoaded = false;
            zoneName = null;
            buckets = [];
            readings = [];
            strip = SnapshotStrip.Empty;
            // Also drops a picture of the old sensor that was open.
            CloseImage();
            await LoadAll();
        }
    }

    private Task LoadSensor()
    {
        // Id and tenantId are copied into locals, so the query uses this call's values even if Id
        // changes before the delegate runs.
        var id = Id; var tid = tenantId;
        // The loader was built in OnInitialized with a callback that runs an action inside
        // InvokeAsync and then calls StateHasChanged.
        return sections.Section("sensor",
            () => DataService.GetSensorWithSiteAsync(id, tid),
            s => sensor = s,
            () => sensorLoaded = true);
    }

    private Task LoadZone()
    {
        // Needs the loaded sensor; without both a site and a zone there is no zone name to show.
        if (sensor is not { SiteId: int siteId, ZoneId: int zoneId })
            return Task.CompletedTask;
        var tid = tenantId;
        // All zones of the site are fetched and the one with the sensor's ZoneId is picked; an
        // unknown id leaves zoneName null, hiding the zone link and crumb.
        return sections.Section("zone",
            () => Zones.GetZonesAsync(siteId, tid),
            z => zoneName = z.FirstOrDefault(x => x.Id == zoneId)?.Name);
    }

    /// <summary>The chart of the last 24 hours: the camera's pictures, or the readings' buckets.</summary>
    private Task LoadHistory()
    {
        var id = Id; var tid = tenantId;
        // Visual reads the loaded sensor, so this must run after LoadSensor.
        if (Visual)
            return sections.Section("images", async () =>
            {
                var frames = await DataService.GetCameraImageMetaLast24hAsync(id);
                // Detections for all the frames are fetched in one call by id and tenant and
                // combined into the strip, which feeds both the chart's ticks and the picture
                // arrows.
                var detections = DetectionStore.Get(frames.Select(f => f.Id).ToList(), tid);
                return SnapshotStrip.Build(frames, detections);
            }, st => strip = st, () => historyLoaded = true);
        return sections.Section("history",
            () => DataService.GetSensorReadingBucketsLast24hAsync(id, tid),
            b => buckets = b,
            () => historyLoaded = true);
    }

    private Task LoadReadings()
    {
        // Visual sensors and outputs show their pictures and commands instead.
        if (Visual || Output) return Task.CompletedTask;
        var id = Id;
        return sections.Section("readings", async () =>
            {
                // Page 1 holds the newest ReadingsPageSize rows; a separate count query supplies
                // the total as its third value.
                var page = await DataService.GetSensorReadingsPageAsync(id, 1, ReadingsPageSize);
                var (_, _, total) = await DataService.GetSensorReadingCountsAsync(id);
                return (page.Readings, page.NormalizedIds, total);
            },
            r => { readings = r.Readings; readingNormalizedIds = r.NormalizedIds; readingTotal = r.total; },
            () => readingsLoaded = true);
    }

    private async Task LoadAll()
    {
        // Set before any await, so a parameter change during loading compares against this load's
        // id.
        loadedId = Id;
        sections.Begin();
        // The sensor decides which sections load, and whether any does: one of another
        // organisation is not found and nothing else is read.
        await LoadSensor();
        // A null sensor stops here, and the page shows Not Found.
        if (sensor is null) return;
        // The three sections start together and are awaited as a group; each sets its own fields
        // as it finishes.
        await sections.WhenAll(LoadZone(), LoadHistory(), LoadReadings());
        sections.LogSummary("loaded", Id);
    }

    private Task OnUpdate(int tid, int sensorId)
    {
        // Updates for other tenants or other sensors are ignored.
        if (tid == tenantId && sensorId == Id)
            _live?.Request();
        return Task.CompletedTask;
    }

    // A reading, a picture or a state change of this sensor re-fetches it with its chart and readings.
    private async Task RefreshLive()
    {
        // Unlike LoadAll, no flags or fields are reset and the zone is not reloaded, so current
        // data stays on screen until new data replaces it.
        sections.Begin();
        await LoadSensor();
        if (sensor is null) return;
        await sections.WhenAll(LoadHistory(), LoadReadings());
    }

    /// <summary>
    /// async void because it is an event handler; exceptions are caught here, since no caller can
    /// await or catch one escaping an async void method.
    /// </summary>
    private async void Reload()
    {
        try { await LoadAll(); }
        catch (Exception ex) { UiErrors.Report(ex, "Refresh after reconnect"); }
    }

    public void Dispose()
    {
        UpdateService.SensorUpdated -= OnUpdate;
        ReconnectNotifier.OnReconnected -= Reload;
        // _tick and _live are still null if the page is disposed before its first-render setup
        // ran.
        _tick?.Dispose();
        _live?.Dispose();
        sections.Dispose();
    }

    /// <summary>
    /// The page keeps a live circuit for its updates and its parts' commands, so it renders
    /// interactively on the server.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// The nested attribute on the class supplies this mode; a RenderModeAttribute subclass
        /// only needs to override Mode.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
