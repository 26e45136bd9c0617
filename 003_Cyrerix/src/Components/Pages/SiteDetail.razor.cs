using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Detection;
using System.Text.Json;


namespace Cyrerix.Components.Pages;

[Microsoft.AspNetCore.Authorization.Authorize]
[Microsoft.AspNetCore.Components.Route("/places/{Id:int}")]
[SiteDetail.InteractiveServerRenderMode]
public partial class SiteDetail : ComponentBase, IDisposable
    {
    /// <summary>
    /// Stays null until the site has been loaded.
    /// </summary>
    private Site? site;
    private int tenantId;
    private bool showSensorModal, showValidation;
    /// <summary>
    /// Starts as a new Sensor rather than null, so the sensor form always has a model to bind to.
    /// </summary>
    private Sensor editSensor = new();
    private Sensor? deleteSensorTarget;
    /// <summary>
    /// Uptime monitoring is on by default for a new sensor.
    /// </summary>
    private SensorCategory? sCategory; private bool sMonitorUptime = true; private int sZoneId;
    private string? sensorError;
    // Site settings (location, care profile).
    private bool showSiteEditModal, showSiteValidation;
    private string? siteEditError;
    /// <summary>
    /// Starts at EventStats.Zero rather than null, so the stats area has a value to render before
    /// the first load completes.
    /// </summary>
    private EventStats eventStats = EventStats.Zero;
    private DateTime _historyLoadedUtc;
    private DateTime _statsLoadedUtc;
    private int _playbackIndex;
    private bool _isPlaying;
    /// <summary>
    /// The page implements IDisposable, and this timer and _slideTimer are held as fields.
    /// </summary>
    private Timer? _playTimer;
    private LiveRefresh? _live;
    private Timer? _slideTimer;
    private bool _playbackStale;
    // Alarm panels (control panels & arming endpoints) and zones.
    private bool sitePanelsLoaded;
    private bool showPanelModal, showPanelValidation;
    private AlarmPanel? editingPanel;
    private AlarmPanel? deletePanelTarget;
    private string? panelError;
    private bool showZoneModal, showZoneValidation;
    private int zParentId;
    private string? zoneError;
    private ScrollingList<NormalizedEvent>? siteEvents;
    /// <summary>
    /// Page size for the siteEvents scrolling list.
    /// </summary>
    private const int siteEventPageSize = 50;
    private int unreadIncidentCount;
    private Rule? deleteRuleTarget;
    /// <summary>
    /// False by default, so events are not listed in ascending order unless the user switches it.
    /// </summary>
    private bool eventSortAscending;
    // Does the current user hold place.edit? Controls the edit controls' visibility.
    private bool canEdit;
    private bool historyLoaded;
    private bool rulesLoaded;
    private bool zonesLoaded;
    private Shared.ArmingPanel? armingPanel;
    // Lazy-load the five single-active collapsible sections (care, alarm panels,
    // zones, arming endpoints, rules). Each pulls data on first expansion and caches.
    private SectionLoader sections = null!;
    // Historical playback of stored detection snapshots.
    private StoredDetections? _playbackDetections;
    private bool _playbackPrefLoaded;
    private bool sOutputMode;
    private bool sHttp;

    /// <summary>
    /// The page loads after its first interactive render and keeps a live circuit for its
    /// updates, so it renders interactively on the server.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
    }
    }
