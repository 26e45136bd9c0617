/*
 * Renders the signed-in user's tenant's people as a filterable grid of cards, with an add/edit
 * modal and a delete confirmation. Loading is deferred to the first render: the tenant id is read
 * from the "tenant_id" claim, update events are subscribed, and the access, people and incident
 * sections then load concurrently through a SectionLoader. Person, incident and reconnect events
 * only set dirty flags and ask the LiveRefresh to run RefreshLive, which reloads just the flagged
 * sections. Saves and deletes re-check edit rights before calling the data service, then reload
 * the people list. Dispose removes every event subscription and disposes the refresher and loader.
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

namespace Cyrerix.Components.Pages;

/// <summary>
/// Requires an authenticated user; the nested ServerRenderModeAttribute makes the page interactive
/// on the server, so every event handler below runs on the server.
/// </summary>
[Authorize]
[People.ServerRenderMode]
[Route("/people")]
public class People : ComponentBase, IDisposable
{
    /// <summary>
    /// Replaced as a whole by each successful LoadPersons; Save's edit branch instead changes one
    /// of its elements in place.
    /// </summary>
    List<Person> persons = new();
    /// <summary>
    /// Stays false until the people section finishes, which keeps the skeleton cards and aria-busy
    /// in place.
    /// </summary>
    bool loaded;
    /// <summary>
    /// Lets the page tell a failed load from an empty one; it is only ever set to true, so once a
    /// load succeeds, a later failed reload leaves the earlier cards on screen.
    /// </summary>
    bool personsOk;
    string nameFilter = "";

    /// <summary>
    /// Stays 0 until OnAfterRenderAsync parses the claim, and remains 0 if the claim is missing or
    /// not numeric; the event handlers drop events whose tenant differs from it.
    /// </summary>
    int tenantId;
    /// <summary>
    /// Maps person id to active incident count; a person with no entry is treated as having none.
    /// </summary>
    IReadOnlyDictionary<int, int> activeIncidents = new Dictionary<int, int>();

    // Edit modal
    bool showModal;
    /// <summary>
    /// Becomes true only after a Save attempt, so "Name is required" does not show while the user
    /// is still typing in a freshly opened form.
    /// </summary>
    bool showValidation;
    /// <summary>
    /// Null, or a person whose Id is 0 or less, puts the modal in add mode; otherwise it edits this
    /// instance.
    /// </summary>
    Person? editPerson = null;
    string formName = "";
    string formDescription = "";

    /// <summary>
    /// A non-null value opens the delete confirmation for that person.
    /// </summary>
    Person? deleteTarget = null;
    bool isDeleting = false;
    string? saveError = null;
    /// <summary>
    /// Only hides or shows the edit controls; Save and DoDelete ask Access again before they change
    /// anything.
    /// </summary>
    bool canEdit = false;
    /// <summary>
    /// Assigned in OnInitialized, before any render or event can use it.
    /// </summary>
    SectionLoader sections = null!;
    /// <summary>
    /// The dirty flags are ints set to 0 or 1 so Interlocked can use them, because the update
    /// events may fire outside the renderer's context.
    /// </summary>
    int _dirtyPersons;
    int _dirtyIncidents;
    /// <summary>
    /// Null until the first render finishes, so the handlers' ?.Request() ignores events that
    /// arrive earlier.
    /// </summary>
    LiveRefresh? _live;

    /// <summary>
    /// Case-insensitive substring match on the name; for example, "ann" matches "Joanna". The query
    /// is lazy and runs again on each access, once for the cards and once more for the empty-state
    /// check.
    /// </summary>
    IEnumerable<Person> FilteredPersons =>
        string.IsNullOrEmpty(nameFilter)
            ? persons
            : persons.Where(p => p.Name.Contains(nameFilter, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The final crumb has no link because it stands for the current page.
    /// </summary>
    List<BreadcrumbItem> Crumbs => new()
    {
        new BreadcrumbItem("Dashboard", "/"),
        new BreadcrumbItem("People", null)
    };

    [Inject] ILogger<People> Log { get; set; } = null!;
    [Inject] UiErrors UiErrors { get; set; } = null!;
    [Inject] ReconnectNotifier ReconnectNotifier { get; set; } = null!;
    [Inject] NavigationManager Nav { get; set; } = null!;
    [Inject] IncidentUpdateService IncidentUpdates { get; set; } = null!;
    [Inject] PersonUpdateService PersonUpdateService { get; set; } = null!;
    [Inject] TenantAccess Access { get; set; } = null!;
    [Inject] AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] TenantClock Clock { get; set; } = null!;
    [Inject] SensorDataService DataService { get; set; } = null!;

    /// <summary>
    /// Each call site has a fixed sequence number, not a running counter, so the diff can match
    /// frames between renders and repeat them per loop item; any new call needs a number of its
    /// own.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "People — Cyrerix")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<Breadcrumb>(4);
        builder.AddComponentParameter(5, "Items", Crumbs);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n");

        // Header
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex align-items-center justify-content-between mb-4");
        builder.AddMarkupContent(9, "<div><h4 class=\"page-title mb-1\">People</h4>\r\n        <p class=\"text-muted mb-0\">Manage individuals monitored for personal safety</p></div>");
        // The header button is left out when the list is empty, because the empty state then shows
        // its own Add Person button.
        if (persons.Count > 0 && canEdit)
        {
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "btn-accent");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowModal(null)));
            builder.AddMarkupContent(14, "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i> Add Person\r\n        ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n\r\n");

        // Search
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "mb-3");
        builder.OpenComponent<SearchBox>(18);
        builder.AddComponentParameter(19, "Id", "people-search");
        builder.AddComponentParameter(20, "Label", "Search people");
        builder.AddComponentParameter(21, "Placeholder", "Search people…");
        builder.AddComponentParameter(22, "Style", "max-width:280px;");
        builder.AddComponentParameter(23, "Value", nameFilter);
        builder.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, value => nameFilter = value));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n\r\n");

        // Cards
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "row g-3");
        // Passing null removes aria-busy once loading has finished.
        builder.AddAttribute(28, "aria-busy", loaded ? null : "true");
        if (!loaded)
        {
            builder.AddMarkupContent(29, "<div class=\"visually-hidden\" role=\"status\">Loading people…</div>");
            // Three placeholder cards; until then persons is still empty, so the foreach below
            // renders nothing.
            for (int i = 0; i < 3; i++)
            {
                builder.AddMarkupContent(30, "<div class=\"col-12 col-md-6 col-xl-4 d-flex\" aria-hidden=\"true\"><div class=\"panel d-flex flex-column w-100\"><div class=\"d-flex align-items-center gap-2 mb-3\"><span class=\"skeleton flex-shrink-0\" style=\"width:36px; height:36px; border-radius:50%;\"></span>\r\n                        <span class=\"skeleton skeleton-text\" style=\"width:55%;\"></span></div>\r\n                    <span class=\"skeleton mb-3\" style=\"width:6rem; height:1.4rem;\"></span>\r\n                    <div class=\"mt-auto d-flex align-items-center justify-content-between pt-3 gap-2\" style=\"border-top:1px solid var(--border);\"><span class=\"skeleton skeleton-text\" style=\"width:40%;\"></span>\r\n                        <span class=\"skeleton\" style=\"width:4.5rem; height:var(--control);\"></span></div></div></div>");
            }
        }

        foreach (var person in FilteredPersons)
        {
            // incidentCount is 0 when the id is missing; only a positive count adds the warning
            // border and the badge.
            bool hasIncidents = activeIncidents.TryGetValue(person.Id, out var incidentCount) && incidentCount > 0;
            string personUrl = "/people/" + person.Id;

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "col-12 col-md-6 col-xl-4 d-flex");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "panel panel-link d-flex flex-column w-100");
            builder.AddAttribute(35, "style", hasIncidents ? "border-color:var(--warning);" : "");
            // Clicking anywhere on the card navigates there. Because foreach gives each iteration
            // its own person, every card's lambda points to its own person. The relative URL
            // resolves against the app's base URI.
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"people/{person.Id}")));

            // Name, description and actions
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "d-flex align-items-start justify-content-between mb-2");
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "d-flex align-items-center gap-2");
            builder.AddMarkupContent(41, "<div aria-hidden=\"true\" style=\"width:36px; height:36px; border-radius:50%; background:var(--bg-raised); border:1px solid var(--border);\r\n                                    display:flex; align-items:center; justify-content:center; flex-shrink:0;\"><i class=\"bi bi-person-fill\" style=\"font-size:1rem; color:var(--text-muted);\"></i></div>\r\n                        ");
            builder.OpenElement(42, "div");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "panel-title");
            builder.OpenElement(45, "a");
            builder.AddAttribute(46, "href", personUrl);
            builder.AddAttribute(47, "style", "color:inherit; text-decoration:none;");
            builder.AddContent(48, person.Name);
            builder.CloseElement();
            builder.CloseElement();
            if (!string.IsNullOrEmpty(person.Description))
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "text-muted x-small");
                builder.AddContent(51, person.Description);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            if (canEdit)
            {
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "d-flex gap-1");
                // Stops clicks on the edit and delete buttons from bubbling up to the card's
                // navigation handler.
                builder.AddEventStopPropagationAttribute(54, "onclick", true);
                builder.OpenComponent<IconButton>(55);
                builder.AddComponentParameter(56, "Icon", "bi-pencil");
                builder.AddComponentParameter(57, "Label", "Edit " + person.Name);
                builder.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowModal(person)));
                builder.AddComponentParameter(59, "StopPropagation", true);
                builder.CloseComponent();
                builder.AddMarkupContent(60, "\r\n                            ");
                builder.OpenComponent<IconButton>(61);
                builder.AddComponentParameter(62, "Icon", "bi-trash");
                builder.AddComponentParameter(63, "Label", "Delete " + person.Name);
                builder.AddComponentParameter(64, "Danger", true);
                builder.AddComponentParameter(65, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDelete(person)));
                builder.AddComponentParameter(66, "StopPropagation", true);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(67, "\r\n\r\n                ");

            // Status and incidents
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "d-flex align-items-center gap-2 mt-2 mb-3");
            builder.OpenComponent<StatusBadge>(70);
            builder.AddComponentParameter(71, "Person", (PersonStatus?)person.Status);
            builder.CloseComponent();
            if (hasIncidents)
            {
                builder.OpenElement(72, "span");
                builder.AddAttribute(73, "class", "status-badge badge-yellow");
                // For example, 2 gives the tooltip "2 active incident(s)"; the visually hidden
                // span gives screen readers the same meaning.
                builder.AddAttribute(74, "title", incidentCount + " active incident(s)");
                builder.AddMarkupContent(75, "<i class=\"bi bi-shield-exclamation me-1\" aria-hidden=\"true\"></i>");
                builder.AddContent(76, incidentCount);
                builder.AddMarkupContent(77, "<span class=\"visually-hidden\"> active incidents</span>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(78, "\r\n\r\n                ");

            // Footer
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "mt-auto pt-3 d-flex align-items-center justify-content-between");
            builder.AddAttribute(81, "style", "border-top:1px solid var(--border);");
            builder.OpenElement(82, "span");
            builder.AddAttribute(83, "class", "text-muted x-small");
            builder.AddMarkupContent(84, "<i class=\"bi bi-clock me-1\" aria-hidden=\"true\"></i>");
            builder.AddContent(85, DisplayHelpers.FormatLastContact(person, Clock));
            builder.CloseElement();
            builder.AddMarkupContent(86, "\r\n                    ");
            builder.OpenElement(87, "a");
            builder.AddAttribute(88, "href", personUrl);
            builder.AddAttribute(89, "class", "btn-accent");
            builder.AddAttribute(90, "style", "font-size:var(--fs-sm); padding:0.35rem 0.75rem;");
            // The View link navigates by itself, so stopping propagation keeps the card's onclick
            // from navigating a second time.
            builder.AddEventStopPropagationAttribute(91, "onclick", true);
            builder.AddMarkupContent(92, "\r\n                        View");
            builder.OpenElement(93, "span");
            builder.AddAttribute(94, "class", "visually-hidden");
            builder.AddContent(95, person.Name);
            builder.CloseElement();
            builder.AddMarkupContent(96, " <i class=\"bi bi-arrow-right ms-1\" aria-hidden=\"true\"></i>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Checked before the empty state, so a failed first load shows an error and not "No people
        // yet".
        if (loaded && !personsOk)
        {
            builder.AddMarkupContent(97, "<div class=\"col-12\"><div class=\"panel\" role=\"alert\" style=\"border-color:var(--danger); color:var(--danger);\">People could not be loaded.</div></div>");
        }
        else if (loaded && !FilteredPersons.Any())
        {
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "col-12");
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "panel text-center py-5");
            builder.AddMarkupContent(102, "<i class=\"bi bi-person-badge\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\" aria-hidden=\"true\"></i>");
            // An empty source list means there is nothing to show at all; otherwise the search
            // filter has removed every person.
            if (persons.Count == 0)
            {
                builder.AddMarkupContent(103, "<div class=\"panel-title mb-1\">No people yet</div>\r\n                    ");
                builder.AddMarkupContent(104, "<p class=\"text-muted small mb-3\">Add individuals to monitor them for personal safety.</p>");
                if (canEdit)
                {
                    builder.OpenElement(105, "button");
                    builder.AddAttribute(106, "type", "button");
                    builder.AddAttribute(107, "class", "btn-accent");
                    builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowModal(null)));
                    builder.AddMarkupContent(109, "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i>Add Person");
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddMarkupContent(110, "<div class=\"panel-title mb-1\">No people match</div>\r\n                    ");
                builder.AddMarkupContent(111, "<p class=\"text-muted small mb-0\">Try a different search term.</p>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (showModal)
        {
            // The Name field is flagged only after a Save attempt, and only while it is empty or
            // whitespace.
            bool nameInvalid = showValidation && string.IsNullOrWhiteSpace(formName);
            builder.OpenComponent<Modal>(112);
            // When editPerson is null, the lifted comparison is false, so the title reads "Add
            // Person".
            builder.AddComponentParameter(113, "Title", editPerson?.Id > 0 ? "Edit Person" : "Add Person");
            builder.AddComponentParameter(114, "OnClose", EventCallback.Factory.Create(this, CloseModal));
            builder.AddComponentParameter(115, "ChildContent", PersonForm(nameInvalid));
            builder.CloseComponent();
        }

        if (deleteTarget != null)
        {
            builder.OpenComponent<ConfirmDialog>(157);
            builder.AddComponentParameter(158, "Title", "Delete person?");
            builder.AddComponentParameter(159, "ConfirmText", "Delete");
            builder.AddComponentParameter(160, "OnConfirm", EventCallback.Factory.Create(this, DoDelete));
            // Cancel only clears the target; isDeleting is left as it is.
            builder.AddComponentParameter(161, "OnCancel", EventCallback.Factory.Create(this, () => { deleteTarget = null; }));
            // True while DoDelete awaits the data service, so the dialog can show that it is busy.
            builder.AddComponentParameter(162, "Busy", isDeleting);
            builder.AddComponentParameter(163, "ChildContent", DeleteMessage(deleteTarget.Name));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Captures nameInvalid from the current render and reads formName, formDescription and
    /// saveError at the moment the fragment renders, so it must be rebuilt on each render, not
    /// cached.
    /// </summary>
    RenderFragment PersonForm(bool nameInvalid) => form =>
    {
        form.OpenElement(116, "div");
        form.AddAttribute(117, "class", "mb-3");
        form.AddMarkupContent(118, "<label class=\"field-label\" for=\"person-name\">Name <span class=\"text-accent\" aria-hidden=\"true\">*</span></label>\r\n            ");
        form.OpenElement(119, "input");
        form.AddAttribute(120, "class", "field-input");
        form.AddAttribute(121, "id", "person-name");
        form.AddAttribute(122, "placeholder", "e.g. Jane Smith");
        form.AddAttribute(123, "required");
        form.AddAttribute(124, "aria-required", "true");
        form.AddAttribute(125, "aria-invalid", nameInvalid ? "true" : null);
        form.AddAttribute(126, "aria-describedby", nameInvalid ? "person-name-error" : null);
        form.AddAttribute(127, "value", BindConverter.FormatValue(formName));
        // Binds on input, so formName follows each keystroke; SetUpdatesAttributeName marks
        // "value" as changed by the element itself, so the renderer does not overwrite what the
        // user typed.
        form.AddAttribute(128, "oninput", EventCallback.Factory.CreateBinder(this, value => formName = value, formName));
        form.SetUpdatesAttributeName("value");
        form.CloseElement();
        if (nameInvalid)
        {
            form.AddMarkupContent(129, "<div class=\"field-error\" id=\"person-name-error\" role=\"alert\">Name is required.</div>");
        }
        form.CloseElement();
        form.AddMarkupContent(130, "\r\n        ");

        form.OpenElement(131, "div");
        form.AddAttribute(132, "class", "mb-4");
        form.AddMarkupContent(133, "<label class=\"field-label\" for=\"person-description\">Description <span class=\"text-muted\">(optional)</span></label>\r\n            ");
        form.OpenElement(134, "input");
        form.AddAttribute(135, "class", "field-input");
        form.AddAttribute(136, "id", "person-description");
        form.AddAttribute(137, "placeholder", "e.g. Field officer, Zone A");
        form.AddAttribute(138, "value", BindConverter.FormatValue(formDescription));
        // Binds on change, not input, so formDescription updates only when the field commits its
        // value.
        form.AddAttribute(139, "onchange", EventCallback.Factory.CreateBinder(this, value => formDescription = value, formDescription));
        form.SetUpdatesAttributeName("value");
        form.CloseElement();
        form.CloseElement();

        // Holds the message from a failed save; the modal stays open so the user can try again.
        if (!string.IsNullOrEmpty(saveError))
        {
            form.OpenElement(140, "div");
            form.AddAttribute(141, "class", "field-error mb-3");
            form.AddAttribute(142, "role", "alert");
            form.AddContent(143, saveError);
            form.CloseElement();
        }

        form.OpenElement(144, "div");
        form.AddAttribute(145, "class", "modal-footer");
        form.OpenElement(146, "button");
        form.AddAttribute(147, "type", "button");
        form.AddAttribute(148, "class", "btn-ghost");
        form.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        form.AddContent(150, "Cancel");
        form.CloseElement();
        form.AddMarkupContent(151, "\r\n            ");
        form.OpenElement(152, "button");
        form.AddAttribute(153, "type", "button");
        form.AddAttribute(154, "class", "btn-accent");
        form.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        form.AddContent(156, editPerson?.Id > 0 ? "Save Changes" : "Add Person");
        form.CloseElement();
        form.CloseElement();
    };

    /// <summary>
    /// The name goes in through AddContent, so it renders as encoded text and not as markup.
    /// </summary>
    static RenderFragment DeleteMessage(string name) => body =>
    {
        body.AddMarkupContent(164, "\r\n        This permanently deletes ");
        body.OpenElement(165, "strong");
        body.AddContent(166, name);
        body.CloseElement();
        body.AddMarkupContent(167, " and all their event history.\r\n    ");
    };

    /// <summary>
    /// The loader gets a dispatcher that runs each state update on the renderer's context and then
    /// re-renders, plus UiErrors.Report as its error sink.
    /// </summary>
    protected override void OnInitialized()
        => sections = new SectionLoader("People", Log, a => InvokeAsync(() => { a(); StateHasChanged(); }), UiErrors.Report);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs the setup once, after the first render; the tenantId check also stops a second run
        // once a tenant has been resolved.
        if (!firstRender || tenantId != 0)
        {
            return;
        }

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var tenantIdStr = authState.User.FindFirst("tenant_id")?.Value;
        // A missing or non-numeric claim gives 0, and the loads then run for tenant 0.
        tenantId = int.TryParse(tenantIdStr, out var tid) ? tid : 0;

        _live = new LiveRefresh(
            RefreshLive,
            ex => UiErrors.Report(ex, "Live refresh"));

        // Subscribed only after tenantId is set, so the handlers' tenant comparison uses the real
        // value.
        PersonUpdateService.PersonUpdated += HandlePersonUpdated;
        IncidentUpdates.IncidentsChanged += HandleIncidentsChanged;
        ReconnectNotifier.OnReconnected += HandleReconnect;

        // Begin and LogSummary bracket a batch of sections; RefreshLive follows the same
        // Begin-then-WhenAll order.
        sections.Begin();
        // The three sections load concurrently, and each applies its result through its own
        // callback as it completes.
        await sections.WhenAll(LoadAccess(), LoadPersons(), LoadIncidents());
        sections.LogSummary("loaded", tenantId);
    }

    Task LoadAccess()
        => sections.Section("access", () => Access.CanEditAsync(), v => canEdit = v);

    Task LoadPersons()
    {
        // Copies tenantId into a local so the loader's delegate uses the value from the time of
        // the call.
        int tid = tenantId;
        return sections.Section("people",
            () => DataService.GetUserPersonsAsync(tid),
            p => { persons = p; personsOk = true; },
            () => loaded = true);
    }

    Task LoadIncidents()
    {
        int tid = tenantId;
        return sections.Section("incidents",
            () => DataService.GetOngoingIncidentBreakdownAsync(tid),
            c => activeIncidents = c.ByPerson);
    }

    async Task RefreshLive()
    {
        var work = new List<Task>(2);
        sections.Begin();
        // Exchange reads and clears each flag in one atomic step, so an event that arrives after
        // the clear sets it again and requests another run rather than being lost. For example, an
        // incident-only event reloads only the incidents; if neither flag is set, WhenAll gets an
        // empty array.
        if (Interlocked.Exchange(ref _dirtyPersons, 0) == 1)
        {
            work.Add(LoadPersons());
        }
        if (Interlocked.Exchange(ref _dirtyIncidents, 0) == 1)
        {
            work.Add(LoadIncidents());
        }
        await sections.WhenAll(work.ToArray());
    }

    // ── Modal ───────────────────────────────────────────────────────────────

    void ShowModal(Person? p)
    {
        // A guard for the UI only; the actual permission check happens in Save.
        if (!canEdit)
        {
            return;
        }
        editPerson = p;
        // In add mode p is null, so the form starts empty.
        formName = p?.Name ?? "";
        formDescription = p?.Description ?? "";
        showValidation = false;
        saveError = null;
        showModal = true;
    }

    void CloseModal()
    {
        showModal = false;
        editPerson = null;
        showValidation = false;
        saveError = null;
    }

    async Task Save()
    {
        // Checks edit rights again at save time under the label "People.Save" and stops silently
        // if they are denied.
        if (!await Access.RequireEditAsync("People.Save"))
        {
            return;
        }

        // Set before the blank-name check so the required-field error appears on this render.
        showValidation = true;
        saveError = null;
        if (string.IsNullOrWhiteSpace(formName))
        {
            return;
        }

        try
        {
            // Captured now because CloseModal clears editPerson before the notification picks its
            // text.
            bool isEdit = editPerson?.Id > 0;
            if (isEdit)
            {
                // editPerson is the same object held in persons, so the new values are written
                // onto that shared instance before the update call.
                editPerson!.Name = formName.Trim();
                // A blank description is stored as null rather than as an empty or whitespace
                // string.
                editPerson.Description = string.IsNullOrWhiteSpace(formDescription) ? null : formDescription.Trim();
                await DataService.UpdatePersonAsync(editPerson);
            }
            else
            {
                await DataService.CreatePersonAsync(new Person
                {
                    Name = formName.Trim(),
                    Description = string.IsNullOrWhiteSpace(formDescription) ? null : formDescription.Trim(),
                    TenantId = tenantId
                });
            }
            // Reloads before closing, so the grid shows the change; if any step throws, the modal
            // stays open and shows saveError.
            await LoadPersons();
            CloseModal();
            UiErrors.Notify(isEdit ? "Person updated" : "Person created");
        }
        catch (Exception ex)
        {
            saveError = "Failed to save: " + ex.Message;
        }
    }

    void ConfirmDelete(Person p) => deleteTarget = p;

    async Task DoDelete()
    {
        if (!await Access.RequireEditAsync("People.DoDelete"))
        {
            return;
        }
        // Checked after the await because Cancel can clear deleteTarget while the access check is
        // still running.
        if (deleteTarget == null)
        {
            return;
        }
        // Turns on the dialog's busy state for the duration of the delete call.
        isDeleting = true;
        try
        {
            await DataService.DeletePersonAsync(deleteTarget.Id, tenantId);
            UiErrors.Notify("Person deleted");
        }
        catch (Exception ex)
        {
            UiErrors.Error("Could not delete person: " + ex.Message);
        }
        // Runs after both success and failure, so the dialog always closes and the list always
        // reloads.
        isDeleting = false;
        deleteTarget = null;
        await LoadPersons();
    }

    void HandleReconnect()
    {
        // A reconnect marks both sections dirty, so the next refresh reloads everything.
        Interlocked.Exchange(ref _dirtyPersons, 1);
        Interlocked.Exchange(ref _dirtyIncidents, 1);
        _live?.Request();
    }

    /// <summary>
    /// Drops events for other tenants; personId is ignored because the whole list is reloaded.
    /// </summary>
    Task HandlePersonUpdated(int tid, int personId)
    {
        if (tid != tenantId)
        {
            return Task.CompletedTask;
        }
        Interlocked.Exchange(ref _dirtyPersons, 1);
        _live?.Request();
        return Task.CompletedTask;
    }

    Task HandleIncidentsChanged(int tid)
    {
        if (tid != tenantId)
        {
            return Task.CompletedTask;
        }
        Interlocked.Exchange(ref _dirtyIncidents, 1);
        _live?.Request();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Removing a handler that was never added has no effect, so Dispose is harmless even if
        // the page is disposed before its first render subscribed anything.
        PersonUpdateService.PersonUpdated -= HandlePersonUpdated;
        IncidentUpdates.IncidentsChanged -= HandleIncidentsChanged;
        ReconnectNotifier.OnReconnected -= HandleReconnect;
        _live?.Dispose();
        sections.Dispose();
    }

    /// <summary>
    /// Applied to the page as [People.ServerRenderMode] and always returns the InteractiveServer
    /// render mode.
    /// </summary>
    sealed class ServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
