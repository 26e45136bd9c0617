/*
 * A Blazor server page that creates a schedule or edits an existing one, with a live preview of
 * when it will be active. OnInitialized builds a SectionLoader. After the first render, the tenant
 * is read from the signed-in user and Load fetches the schedule and the names of rules that use
 * it, filling the edit fields and the forms list. Every change to an entry or the time zone, and
 * every add or remove, calls Recalc. Recalc turns the forms into a definition, validates it, and
 * asks ScheduleEvaluator for the current state, the next change and fourteen days of intervals.
 * BuildRenderTree only reads these fields. Save checks edit rights and the name, then updates or
 * creates through ScheduleService.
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
using Cyrerix.Services.Schedules;

namespace Cyrerix.Components.Pages;

// One schedule : its name, time zone and the entries that decide when it is active. An entry
// whose effect is exclude is an exception, which always wins. The preview lists at most 20 of
// the intervals it finds.
[Authorize(Policy = "TenantEditor")]
[Route("/schedules/new")]
[Route("/schedules/{Id:int}")]
[ScheduleSettings.InteractiveServerRenderMode]
public class ScheduleSettings : ComponentBase, IDisposable
{
    /// <summary>
    /// Caps the rows of the preview table, and the rest is only counted. For example, 27 intervals
    /// give 20 rows plus the line "… and 7 more in the next 14 days."
    /// </summary>
    private const int PreviewRows = 20;

    /// <summary>
    /// Inlined into the style attribute of every section heading built by Heading.
    /// </summary>
    private const string HeadingStyle =
        "text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);";

    /// <summary>
    /// Shown instead of the editor when the route carries an Id but the lookup in Load returned
    /// null.
    /// </summary>
    private const string NotFoundMarkup =
        "<div class=\"panel text-center py-5\"><i class=\"bi bi-calendar2-week\" aria-hidden=\"true\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\"></i>" +
        "<div class=\"panel-title mb-1\">Schedule not found</div>" +
        "<p class=\"text-muted small mb-3\">It may have been deleted, or it belongs to another organisation.</p>" +
        "<a href=\"/schedules\" class=\"btn-ghost\" style=\"text-decoration:none;\">Back to the schedules</a></div>";

    /// <summary>
    /// Null on /schedules/new and set by the {Id:int} route otherwise. It chooses between create
    /// and update in Save, between the default form and a fetch in Load, and whether the Used by
    /// panel appears.
    /// </summary>
    [Parameter] public int? Id { get; set; }
    [Inject] private ILogger<ScheduleSettings> Log { get; set; } = null!;
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private TenantAccess Access { get; set; } = null!;
    [Inject] private TenantClock Clock { get; set; } = null!;
    [Inject] private ScheduleService ScheduleSvc { get; set; } = null!;

    /// <summary>
    /// Null both before loading and after a failed lookup, so the loaded flag is what tells those
    /// two cases apart.
    /// </summary>
    private Schedule? schedule;
    /// <summary>
    /// Zero means the tenant has not been read yet, and OnAfterRenderAsync uses that as its guard.
    /// A missing or non-numeric tenant_id claim also leaves it at zero.
    /// </summary>
    private int tenantId;
    private bool loaded;
    /// <summary>
    /// Separates "still fetching", which shows a skeleton, from "fetched and empty", which shows
    /// the no-rule message.
    /// </summary>
    private bool usedByLoaded;
    private List<string> usedBy = new();

    // The form.
    private string editName = "";
    private string editDescription = "";
    /// <summary>
    /// An empty string stands for the organisation zone. It matches the select option with an empty
    /// value, and Save stores it as null.
    /// </summary>
    private string editZone = "";
    /// <summary>
    /// Holds include and exclude entries in one list. Each panel filters it by Effect, and the list
    /// order fixes each entry's EntryId.
    /// </summary>
    private readonly List<ScheduleEntryForm> forms = new();

    /// <summary>
    /// Blocks a second Save while one is running and disables the Save button for that time.
    /// </summary>
    private bool saving;
    /// <summary>
    /// Stays false until the first Save, so a fresh form does not open with a "Name is required"
    /// error.
    /// </summary>
    private bool showValidation;
    /// <summary>
    /// Assigned in OnInitialized; Dispose and Load rely on that having happened.
    /// </summary>
    private SectionLoader sections = null!;
    /// <summary>
    /// Holds the message of the exception types Save catches, and is cleared at the start of each
    /// save attempt.
    /// </summary>
    private string? saveError;

    // The live preview is derived from the forms on every change, so a broken form shows its
    // own complaint rather than a half-built schedule.
    private List<ScheduleInterval> previewIntervals = new();
    private string? previewProblem;
    /// <summary>
    /// Stays UTC only until the first Recalc, which replaces it with ZoneOfForm before anything in
    /// the preview is rendered.
    /// </summary>
    private TimeZoneInfo previewZone = TimeZoneInfo.Utc;
    private bool activeNow;
    /// <summary>
    /// Left null when the definition is invalid or the evaluator reports no upcoming change.
    /// </summary>
    private ScheduleTransition? nextChange;

    /// <summary>
    /// The last crumb has no link. For an existing schedule it falls back to "Schedule" while the
    /// schedule has not been loaded.
    /// </summary>
    private List<BreadcrumbItem> Crumbs =>
    [
        new("Dashboard", "/"),
        new("Schedules", "/schedules"),
        new(Id is null ? "New schedule" : schedule?.Name ?? "Schedule")
    ];

    /// <summary>
    /// True only after a Save attempt with a blank or whitespace-only name; it drives the aria
    /// attributes and the error line.
    /// </summary>
    private bool NameMissing => showValidation && string.IsNullOrWhiteSpace(editName);

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match elements between renders. Each
    /// Build helper opens a region, so its inner numbers start again from zero. The page title is
    /// always emitted, before any early return.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(0, Id is null ? "New schedule" : "Schedule");
            title.AddMarkupContent(1, " — Cyrerix");
        }));
        builder.CloseComponent();

        // Load runs from OnAfterRenderAsync, so the first render always lands here and shows the
        // skeleton.
        if (!loaded)
        {
            BuildLoading(builder, 2);
            return;
        }

        // A new schedule also has a null schedule, but its null Id skips this branch and goes on
        // to the editor.
        if (Id is not null && schedule is null)
        {
            builder.AddMarkupContent(3, NotFoundMarkup);
            return;
        }

        builder.OpenComponent<Breadcrumb>(4);
        builder.AddComponentParameter(5, "Items", Crumbs);
        builder.CloseComponent();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "d-flex align-items-center gap-3 mb-4");
        builder.OpenComponent<IconButton>(8);
        builder.AddComponentParameter(9, "Href", "/schedules");
        builder.AddComponentParameter(10, "Icon", "bi-arrow-left");
        builder.AddComponentParameter(11, "Label", "Back to the schedules");
        builder.CloseComponent();
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "flex-grow-1");
        builder.OpenElement(14, "h4");
        builder.AddAttribute(15, "class", "page-title mb-0");
        // Uses the saved name, not editName, so the heading changes only after Save re-fetches the
        // schedule. The check above means schedule is set whenever Id is.
        builder.AddContent(16, Id is null ? "New schedule" : schedule!.Name);
        builder.CloseElement();
        builder.AddMarkupContent(17,
            "<div class=\"text-muted small\">A schedule is active when any active period covers the time and no exception does.</div>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "row g-4");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "col-12 col-lg-7");
        BuildGeneral(builder, 22);
        BuildActivePeriods(builder, 23);
        BuildExceptions(builder, 24);
        if (saveError is not null)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "field-error mb-3");
            builder.AddAttribute(27, "role", "alert");
            builder.AddContent(28, saveError);
            builder.CloseElement();
        }
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "d-flex gap-2 mb-4");
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "class", "btn-accent");
        // An EventCallback bound to this page re-renders it when the Save task finishes, so the
        // saveError and saving changes show.
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddAttribute(35, "disabled", saving);
        builder.AddContent(36, "Save");
        builder.CloseElement();
        builder.AddMarkupContent(37, "<a href=\"/schedules\" class=\"btn-ghost\" style=\"text-decoration:none;\">Cancel</a>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "col-12 col-lg-5");
        BuildPreview(builder, 40);
        // A new schedule has no rules pointing at it yet, so the panel is left out.
        if (Id is not null) BuildUsedBy(builder, 41);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Only the first skeleton carries a label that is announced; the panel placeholders pass
    /// announce false.
    /// </summary>
    private static void BuildLoading(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        AddSkeleton(builder, 2, "30%", "0.8rem", label: "Loading the schedule…");
        builder.CloseElement();
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "row g-4");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "col-12 col-lg-7");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "panel");
        AddSkeleton(builder, 9, "20%", "0.8rem", announce: false);
        AddSkeleton(builder, 10, "100%", "2rem", cssClass: "mt-3", announce: false);
        AddSkeleton(builder, 11, "100%", "2rem", cssClass: "mt-3", announce: false);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Name and description bind on input and do not call Recalc, because neither affects the
    /// preview. The zone binds on change and calls Recalc, because it changes how every entry's
    /// times are read.
    /// </summary>
    private void BuildGeneral(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "panel mb-4");
        builder.AddMarkupContent(2, Heading("General"));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mb-3");
        builder.AddMarkupContent(5,
            "<label class=\"field-label\" for=\"sched-name\">Name <span class=\"text-accent\" aria-hidden=\"true\">*</span></label>");
        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "id", "sched-name");
        builder.AddAttribute(8, "class", "field-input");
        builder.AddAttribute(9, "placeholder", "e.g. Business hours");
        builder.AddAttribute(10, "maxlength", ScheduleService.MaxNameLength);
        builder.AddAttribute(11, "required");
        builder.AddAttribute(12, "aria-required", "true");
        builder.AddAttribute(13, "aria-invalid", NameMissing ? "true" : null);
        builder.AddAttribute(14, "aria-describedby", NameMissing ? "sched-name-error" : null);
        builder.AddAttribute(15, "value", BindConverter.FormatValue(editName));
        builder.AddAttribute(16, "oninput",
            EventCallback.Factory.CreateBinder(this, value => editName = value!, editName));
        // Tells the renderer that the oninput binder updates the value attribute, so the element's
        // value is kept in step with the bound field during diffing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        if (NameMissing)
        {
            builder.AddMarkupContent(17,
                "<div class=\"field-error\" id=\"sched-name-error\" role=\"alert\">Name is required.</div>");
        }
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "mb-3");
        builder.AddMarkupContent(20,
            "<label class=\"field-label\" for=\"sched-desc\">Description <span class=\"text-muted\" style=\"font-weight:400;\">(optional)</span></label>");
        builder.OpenElement(21, "input");
        builder.AddAttribute(22, "id", "sched-desc");
        builder.AddAttribute(23, "class", "field-input");
        builder.AddAttribute(24, "maxlength", ScheduleService.MaxDescriptionLength);
        builder.AddAttribute(25, "value", BindConverter.FormatValue(editDescription));
        builder.AddAttribute(26, "oninput",
            EventCallback.Factory.CreateBinder(this, value => editDescription = value!, editDescription));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddMarkupContent(28, "<label class=\"field-label\" for=\"sched-zone\">Time zone</label>");
        builder.OpenElement(29, "select");
        builder.AddAttribute(30, "id", "sched-zone");
        builder.AddAttribute(31, "class", "field-input");
        builder.AddAttribute(32, "aria-describedby", "sched-zone-help");
        builder.AddAttribute(33, "value", BindConverter.FormatValue(editZone));
        // After the new value is stored, Recalc runs so the preview is recomputed in the new zone
        // within the same event.
        builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            editZone = value!;
            Recalc();
        }, editZone));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(35, "option");
        // An empty value maps to editZone "", which ZoneOfForm resolves to Clock.Zone.
        builder.AddAttribute(36, "value");
        builder.AddContent(37, $"Organisation zone ({Clock.Zone.Id})");
        builder.CloseElement();
        foreach (var (value, label) in TenantTimeZones.Choices())
        {
            builder.OpenElement(38, "option");
            builder.AddAttribute(39, "value", value);
            builder.AddContent(40, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(41,
            "<div class=\"field-help\" id=\"sched-zone-help\">The times below are read in this zone. Pick one when the schedule belongs to a place in another zone than the organisation's.</div>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildActivePeriods(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "panel mb-4");
        builder.AddMarkupContent(2, Heading("Active periods"));
        // Only include entries count here, so a schedule with nothing but exceptions still shows
        // this hint.
        if (!forms.Any(f => f.Effect == ScheduleEffect.Include))
        {
            builder.AddMarkupContent(3,
                "<p class=\"text-muted small\">Nothing is active yet. Add a weekly window or a one-off period.</p>");
        }
        BuildEntryEditors(builder, 4, ScheduleEffect.Include);
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "d-flex flex-wrap gap-2");
        AddButton(builder, 7, "Add weekly window",
            () => Add(ScheduleEntryForm.NewWeekly(ScheduleEffect.Include)));
        AddButton(builder, 8, "Add one-off period",
            () => Add(ScheduleEntryForm.NewOnce(ScheduleEffect.Include)));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildExceptions(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "panel mb-4");
        builder.AddMarkupContent(2, Heading("Exceptions", "mb-1"));
        builder.AddMarkupContent(3,
            "<p class=\"text-muted small mb-3\">Holidays, closures or a daily break. The schedule is never active during an exception, whatever the active periods say.</p>");
        BuildEntryEditors(builder, 4, ScheduleEffect.Exclude);
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "d-flex flex-wrap gap-2");
        AddButton(builder, 7, "Add closure",
            () => Add(ScheduleEntryForm.NewOnce(ScheduleEffect.Exclude)));
        AddButton(builder, 8, "Add recurring exception",
            () => Add(ScheduleEntryForm.NewWeekly(ScheduleEffect.Exclude)));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each editor receives the shared ScheduleEntryForm instance, so its edits change the entry in
    /// forms directly. OnChanged then calls Recalc. Each removal callback captures its own form
    /// from the loop variable, so it removes the right entry.
    /// </summary>
    private void BuildEntryEditors(RenderTreeBuilder builder, int sequence, ScheduleEffect effect)
    {
        builder.OpenRegion(sequence);
        foreach (var form in forms.Where(f => f.Effect == effect).ToList())
        {
            builder.OpenComponent<ScheduleEntryEditor>(0);
            builder.AddComponentParameter(1, "Id", EntryId(form));
            builder.AddComponentParameter(2, "Form", form);
            builder.AddComponentParameter(3, "Title", TitleOf(form));
            // Passed from TenantClock, so the editors work from the organisation's date rather
            // than the server's.
            builder.AddComponentParameter(4, "Today", Clock.Today);
            builder.AddComponentParameter(5, "OnChanged", EventCallback.Factory.Create(this, Recalc));
            builder.AddComponentParameter(6, "OnRemove", EventCallback.Factory.Create(this, () => Remove(form)));
            builder.CloseComponent();
        }
        builder.CloseRegion();
    }

    /// <summary>
    /// A validation problem replaces the whole preview. Otherwise the panel shows the badge and the
    /// next change, then the zone, then either the empty note or the interval table. The aria-live
    /// attribute lets screen readers hear the recomputed result.
    /// </summary>
    private void BuildPreview(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "panel mb-4");
        builder.AddAttribute(2, "aria-live", "polite");
        builder.AddMarkupContent(3, Heading("Preview"));

        if (previewProblem is not null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "field-error");
            builder.AddAttribute(6, "role", "alert");
            builder.AddContent(7, previewProblem);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "d-flex align-items-center gap-2 mb-1");
            builder.OpenComponent<StatusBadge>(10);
            builder.AddComponentParameter(11, "ScheduleActive", (bool?)activeNow);
            builder.CloseComponent();
            if (nextChange is { } change)
            {
                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", "text-muted small");
                builder.AddContent(14, change.Edge == ScheduleEdge.Start ? "starts" : "ends");
                builder.AddContent(15, " ");
                // Formatted in previewZone, the same zone Recalc gave the evaluator, so the shown
                // times match the evaluated ones.
                builder.AddContent(16, DisplayHelpers.TimestampShort(change.AtUtc, previewZone));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "text-muted x-small mb-3");
            builder.AddContent(19, "Times in ");
            builder.AddContent(20, previewZone.Id);
            builder.CloseElement();

            // The fourteen days in this text match the window Recalc passes to ActiveIntervals.
            if (previewIntervals.Count == 0)
            {
                builder.AddMarkupContent(21,
                    "<p class=\"text-muted small mb-0\">Not active at any time in the next 14 days.</p>");
            }
            else
            {
                builder.OpenElement(22, "table");
                builder.AddAttribute(23, "class", "data-table responsive mb-0");
                builder.AddMarkupContent(24, "<thead><tr><th>From</th><th>Until</th><th>Length</th></tr></thead>");
                builder.OpenElement(25, "tbody");
                foreach (var interval in previewIntervals.Take(PreviewRows))
                {
                    builder.OpenElement(26, "tr");
                    builder.OpenElement(27, "td");
                    builder.AddAttribute(28, "data-label", "From");
                    builder.AddContent(29, DisplayHelpers.TimestampShort(interval.StartUtc, previewZone));
                    builder.CloseElement();
                    builder.OpenElement(30, "td");
                    builder.AddAttribute(31, "data-label", "Until");
                    builder.AddContent(32, DisplayHelpers.TimestampShort(interval.EndUtc, previewZone));
                    builder.CloseElement();
                    builder.OpenElement(33, "td");
                    builder.AddAttribute(34, "data-label", "Length");
                    builder.AddAttribute(35, "class", "text-muted small");
                    // The length is the difference of the two UTC instants. Across a
                    // daylight-saving change it is the elapsed time, which can differ from the
                    // difference of the shown local times.
                    builder.AddContent(36, DisplayHelpers.FormatDuration(interval.EndUtc - interval.StartUtc));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                // Only reached when the evaluator returned more intervals than the table shows.
                if (previewIntervals.Count > PreviewRows)
                {
                    builder.OpenElement(37, "p");
                    builder.AddAttribute(38, "class", "text-muted x-small mt-2 mb-0");
                    builder.AddMarkupContent(39, "… and ");
                    builder.AddContent(40, previewIntervals.Count - PreviewRows);
                    builder.AddContent(41, " more in the next 14 days.");
                    builder.CloseElement();
                }
            }
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows one of three states: still loading (a skeleton), no rules, or the list of rule names
    /// in the order the service returned them.
    /// </summary>
    private void BuildUsedBy(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "panel mb-4");
        builder.AddMarkupContent(2, Heading("Used by"));
        if (!usedByLoaded)
        {
            AddSkeleton(builder, 3, "60%", "0.9rem", label: "Loading the rules that use this schedule…");
        }
        else if (usedBy.Count == 0)
        {
            builder.AddMarkupContent(4, "<p class=\"text-muted small mb-0\">No rule uses this schedule yet.</p>");
        }
        else
        {
            builder.OpenElement(5, "ul");
            builder.AddAttribute(6, "class", "mb-0 small");
            foreach (var ruleName in usedBy)
            {
                builder.OpenElement(7, "li");
                builder.AddContent(8, ruleName);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Callers pass fixed heading strings. The Exceptions panel passes "mb-1" so its heading sits
    /// closer to the help paragraph below it.
    /// </summary>
    private static string Heading(string text, string margin = "mb-3") =>
        $"<div class=\"text-muted small fw-semibold {margin}\" style=\"{HeadingStyle}\">{text}</div>";

    /// <summary>
    /// Optional parameters are added only when given, so SkeletonBlock keeps its own defaults
    /// otherwise. The region gives the component fixed inner sequence numbers wherever it is
    /// called.
    /// </summary>
    private static void AddSkeleton(RenderTreeBuilder builder, int sequence, string width, string height,
        string? label = null, string? cssClass = null, bool announce = true)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SkeletonBlock>(0);
        builder.AddComponentParameter(1, "Width", width);
        builder.AddComponentParameter(2, "Height", height);
        if (label is not null) builder.AddComponentParameter(3, "Label", label);
        if (cssClass is not null) builder.AddComponentParameter(4, "Class", cssClass);
        if (!announce) builder.AddComponentParameter(5, "Announce", false);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps the plain Action in an EventCallback bound to this page, so the page re-renders after
    /// Add runs.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string text, Action onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "btn-ghost");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddMarkupContent(4, $"<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i>{text}");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The loader gets a name for logging, the logger, a dispatcher and an error sink. The
    /// dispatcher runs each result callback on the renderer's context and then re-renders. Errors
    /// are passed to UiErrors.Report. This runs in OnInitialized because injected properties are
    /// set by then.
    /// </summary>
    protected override void OnInitialized() =>
        sections = new SectionLoader("ScheduleSettings", Log,
            a => InvokeAsync(() =>
            {
                a();
                StateHasChanged();
            }),
            UiErrors.Report);

    /// <summary>
    /// Releases the SectionLoader created in OnInitialized.
    /// </summary>
    public void Dispose() => sections.Dispose();

    /// <summary>
    /// Runs once, after the first render, and only while the tenant is still unread. The tenant
    /// comes from the tenant_id claim.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || tenantId != 0) return;
        var state = await AuthStateProvider.GetAuthenticationStateAsync();
        tenantId = int.TryParse(state.User.FindFirst("tenant_id")?.Value, out var id) ? id : 0;
        await Load();
    }

    /// <summary>
    /// Begin is called before any section starts. The tenant is copied into a local so every fetch
    /// lambda uses the value read at the start.
    /// </summary>
    private async Task Load()
    {
        sections.Begin();
        var tenant = tenantId;

        // A new schedule skips the loader entirely, so this path must set loaded and call
        // StateHasChanged itself. Finishing OnAfterRenderAsync does not re-render on its own.
        if (Id is not { } scheduleId)
        {
            // A new schedule starts from one included weekly window and an empty name field.
            forms.Add(ScheduleEntryForm.NewWeekly(ScheduleEffect.Include));
            Recalc();
            loaded = true;
            StateHasChanged();
            return;
        }

        // The apply callback fills the fields from the stored schedule and recomputes the preview.
        // The last callback sets loaded so the page leaves the skeleton.
        await sections.Section("schedule", () => ScheduleSvc.GetScheduleAsync(scheduleId, tenant),
            s =>
            {
                schedule = s;
                if (s is null) return;
                editName = s.Name;
                editDescription = s.Description ?? "";
                editZone = s.TimeZoneId ?? "";
                // Stored entries are parsed from DefinitionJson and turned into one form each, in
                // stored order, which then fixes their EntryId values.
                forms.Clear();
                forms.AddRange(ScheduleDefinition.Parse(s.DefinitionJson).Entries
                    .Select(ScheduleEntryForm.FromEntry));
                Recalc();
            },
            () => loaded = true);

        if (schedule is null) return; // a deep link to a schedule that is not ours or was deleted

        // Fetched only once the schedule was found, so a missing schedule never asks for rule
        // names.
        await sections.Section("usedBy", () => ScheduleSvc.RuleNamesUsingAsync(tenant, scheduleId),
            u => usedBy = u,
            () => usedByLoaded = true);
        sections.LogSummary("loaded", scheduleId);
    }

    // Entries are keyed and labelled by position, rebuilt the same way on every render so
    // nothing refers to a shifted entry.
    private string EntryId(ScheduleEntryForm form) => $"sched-e{forms.IndexOf(form)}";

    /// <summary>
    /// For example, a Once entry with Include becomes "One-off period". Any Weekly entry not
    /// covered by the first arm becomes "Recurring exception". All other cases become "Closure".
    /// </summary>
    private static string TitleOf(ScheduleEntryForm form) => (form.Kind, form.Effect) switch
    {
        (ScheduleEntryKind.Weekly, ScheduleEffect.Include) => "Weekly window",
        (ScheduleEntryKind.Once, ScheduleEffect.Include) => "One-off period",
        (ScheduleEntryKind.Weekly, _) => "Recurring exception",
        _ => "Closure"
    };

    /// <summary>
    /// Each list change is followed by Recalc, so the preview never shows a list other than the
    /// current one.
    /// </summary>
    private void Add(ScheduleEntryForm form)
    {
        forms.Add(form);
        Recalc();
    }

    /// <summary>
    /// Removes the first entry in forms that matches the one given, then recomputes the preview
    /// without it.
    /// </summary>
    private void Remove(ScheduleEntryForm form)
    {
        forms.Remove(form);
        Recalc();
    }

    /// <summary>
    /// A blank zone id, or one TenantTimeZones.TryFind does not recognise, falls back to the
    /// organisation zone. For example, "" gives Clock.Zone.
    /// </summary>
    private TimeZoneInfo ZoneOfForm() =>
        string.IsNullOrWhiteSpace(editZone) || !TenantTimeZones.TryFind(editZone, out var zone)
            ? Clock.Zone
            : zone;

    // The preview is what the evaluator says, never a second opinion of the page's own.
    private void Recalc()
    {
        // Every output is reset first, so an early return on a validation problem leaves no stale
        // state, next change or intervals behind.
        previewZone = ZoneOfForm();
        previewProblem = null;
        previewIntervals = [];
        nextChange = null;
        activeNow = false;

        var definition = ScheduleEntryForm.ToDefinition(forms);
        // Validate returns a message or null. A message stops the recalculation here and is shown
        // in place of the preview.
        previewProblem = definition.Validate();
        if (previewProblem is not null) return;

        // A single "now" is used for all three evaluator calls, so the badge, the next change and
        // the interval list agree.
        var now = DateTime.UtcNow;
        activeNow = ScheduleEvaluator.IsActive(definition, now, previewZone);
        nextChange = ScheduleEvaluator.NextTransition(definition, now, previewZone, 400);
        // The window runs from now to fourteen days later, read in the preview zone.
        previewIntervals = ScheduleEvaluator.ActiveIntervals(
            definition, now, now.AddDays(14), previewZone);
    }

    /// <summary>
    /// Runs in this order: re-entry guard, edit-rights check, name check, then the service call.
    /// Errors the service raises as argument, state or access exceptions become saveError.
    /// </summary>
    private async Task Save()
    {
        if (saving) return;
        saving = true;
        // saving is already true while this await runs, so a second click during the check returns
        // at the guard above.
        if (!await Access.RequireEditAsync("ScheduleSettings.Save"))
        {
            saving = false;
            return;
        }

        showValidation = true;
        saveError = null;
        // Only the name is checked here; the entry definition is sent as it is, and the service's
        // exceptions report any other problem.
        if (string.IsNullOrWhiteSpace(editName))
        {
            saving = false;
            return;
        }

        saving = true;
        try
        {
            var definition = ScheduleEntryForm.ToDefinition(forms);
            // A blank zone is stored as null, which the page reads back as "" and shows as the
            // organisation zone.
            var zone = string.IsNullOrWhiteSpace(editZone) ? null : editZone;

            if (Id is { } existing)
            {
                await ScheduleSvc.UpdateAsync(tenantId, existing, editName, editDescription, zone, definition);
                UiErrors.Notify("Schedule saved");
                // Re-fetched so the heading and breadcrumb show the saved name.
                schedule = await ScheduleSvc.GetScheduleAsync(existing, tenantId);
            }
            else
            {
                var created = await ScheduleSvc.CreateAsync(tenantId, editName, editDescription, zone, definition);
                UiErrors.Notify($"Schedule {created.Name} created");
                // After a create, the page leaves for the list rather than staying on the /new
                // route.
                Nav.NavigateTo("/schedules");
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            saveError = ex.Message;
        }
        finally
        {
            // Runs on success and on a caught error, so the Save button is enabled again either
            // way.
            saving = false;
        }
    }

    /// <summary>
    /// Applied to the page as [ScheduleSettings.InteractiveServerRenderMode], which gives it the
    /// interactive server render mode.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
