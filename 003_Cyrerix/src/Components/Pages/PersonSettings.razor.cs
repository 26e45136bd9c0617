/*
 * Renders an edit page for one person's name, description and uptime-monitoring settings, open
 * only to users who pass the TenantEditor policy, in interactive server mode. After the first
 * render the tenant id is read from the user's tenant_id claim, and Load fetches the person
 * through a SectionLoader. That loader's callbacks copy the person into the edit fields and set
 * personLoaded. BuildRenderTree shows a loading skeleton, a not-found panel or the two form
 * panels, chosen by personLoaded and person. Save and SaveUptime each check edit access, write
 * edit fields back onto the loaded person, send the whole object to UpdatePersonAsync and share
 * saveError.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using System.Globalization;
using Cyrerix.Components.Shared;
using Cyrerix.Services;
using Cyrerix.Models;

namespace Cyrerix.Components.Pages;

[Authorize(Policy = "TenantEditor")]
[PersonSettings.InteractiveServerRenderMode]
[Route("/people/{Id:int}/settings")]
public class PersonSettings : ComponentBase, IDisposable
{
    /// <summary>
    /// The {Id:int} route constraint means only integer segments reach this page; Id is used for
    /// fetching, links and breadcrumbs.
    /// </summary>
    [Parameter] public int Id { get; set; }
    [Inject] private ILogger<PersonSettings> Log { get; set; } = null!;
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] NavigationManager Nav { get; set; } = null!;
    [Inject] AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] SensorDataService DataService { get; set; } = null!;
    [Inject] TenantAccess Access { get; set; } = null!;

    /// <summary>
    /// Null both before the fetch completes and when no person was found; personLoaded is what
    /// tells those two states apart.
    /// </summary>
    Person? person;
    /// <summary>
    /// Zero means the tenant has not been resolved yet, and it is also the value kept when the
    /// claim is missing or not an integer.
    /// </summary>
    int tenantId;
    /// <summary>
    /// The edit fields are the form's working copy; they reach person only inside Save or
    /// SaveUptime, so typing alone changes nothing stored.
    /// </summary>
    string editName       = "";
    string editDescription = "";
    bool editMonitorUptime;
    int? editUptimeThreshold;
    /// <summary>
    /// Stays false until the first Save, so a blank name shows no error on a fresh form.
    /// </summary>
    bool showValidation;
    /// <summary>
    /// Shared by both save methods but rendered only in the General panel, so an uptime save
    /// failure also appears there.
    /// </summary>
    string? saveError;
    SectionLoader sections = null!;
    bool personLoaded;

    const string SectionHeadingStyle = "text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);";

    /// <summary>
    /// Empty while person is null; the final item passes a null link, marking the current page.
    /// </summary>
    List<BreadcrumbItem> Crumbs => person is null ? [] : [
        new("Dashboard", "/"),
        new("People",    "/people"),
        new(person.Name, $"/people/{Id}"),
        new("Settings",  null),
    ];

    /// <summary>
    /// The dispatcher lambda runs each loader callback on the component's synchronization context
    /// and re-renders afterwards, so field updates made from the load show without a manual
    /// StateHasChanged.
    /// </summary>
    protected override void OnInitialized()
        => sections = new SectionLoader("PersonSettings", Log,
            a => InvokeAsync(() => { a(); StateHasChanged(); }), UiErrors.Report);

    /// <summary>
    /// Releases the SectionLoader created in OnInitialized, which has always run before disposal.
    /// </summary>
    public void Dispose() => sections.Dispose();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Loading waits for the first interactive render, so the page first renders with
        // personLoaded false, which is the skeleton; the tenantId check skips reloading once a
        // tenant has been set.
        if (!firstRender || tenantId != 0) return;
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var tenantClaim = authState.User.FindFirst("tenant_id")?.Value;
        // A missing or non-numeric claim yields 0, and Load still runs with that value.
        tenantId = int.TryParse(tenantClaim, out var parsedTenantId) ? parsedTenantId : 0;
        await Load();
    }

    async Task Load()
    {
        // Copies the field into a local so the fetch lambda captures this value rather than
        // reading the field later.
        var tenant = tenantId;
        // The second lambda applies the result; the third sets personLoaded, which switches
        // rendering away from the skeleton.
        await sections.Section("person", () => DataService.GetPersonAsync(Id, tenant),
            p =>
            {
                person = p;
                // A null result leaves the edit fields untouched, and the render shows the
                // not-found panel instead of the form.
                if (p is null) return;
                editName = p.Name;
                editDescription = p.Description ?? "";
                editMonitorUptime = p.MonitorUptime;
                editUptimeThreshold = p.UptimeThresholdMinutes;
            }, () => personLoaded = true);
    }

    async Task Save()
    {
        // When access is refused the method returns before touching validation, errors or the
        // person.
        if (!await Access.RequireEditAsync("PersonSettings.Save"))
            return;

        // Set before the name check so that an empty name makes RenderGeneralPanel show the
        // required-field error on this render.
        showValidation = true;
        saveError = null;
        // Whitespace-only counts as empty: for "   " the method stops here, nothing is saved and
        // the name error appears.
        if (string.IsNullOrWhiteSpace(editName)) return;
        try
        {
            // The Save button is rendered only when person is non-null, which is why the
            // null-forgiving operator is used; values are written onto the loaded object before
            // the update call.
            person!.Name        = editName.Trim();
            // Blank descriptions are stored as null rather than an empty string, e.g. "  " becomes
            // null and " notes " becomes "notes".
            person.Description = string.IsNullOrWhiteSpace(editDescription) ? null : editDescription.Trim();
            await DataService.UpdatePersonAsync(person);
            UiErrors.Notify("Person updated");
        }
        catch (Exception ex)
        {
            // The exception message is shown to the user under the General form.
            saveError = "Save failed: " + ex.Message;
        }
    }

    async Task SaveUptime()
    {
        if (!await Access.RequireEditAsync("PersonSettings.SaveUptime"))
            return;

        // Unlike Save, there is no validation step; the threshold is sent as entered.
        saveError = null;
        try
        {
            person!.MonitorUptime             = editMonitorUptime;
            // The threshold is kept only while monitoring is on; with the box unchecked and 30
            // typed, null is stored.
            person.UptimeThresholdMinutes     = editMonitorUptime ? editUptimeThreshold : null;
            await DataService.UpdatePersonAsync(person);
            UiErrors.Notify("Uptime settings saved");
        }
        catch (Exception ex)
        {
            // Logged before the message is set, so the full exception is kept alongside the short
            // UI text.
            Log.LogError(ex, "Saving uptime settings failed");
            saveError = "Save failed: " + ex.Message;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Person Settings — Cyrerix")));
        builder.CloseComponent();

        // The page title is added before this branch so all three states share it.
        if (!personLoaded)
        {
            builder.OpenRegion(3);
            RenderLoading(builder);
            builder.CloseRegion();
            return;
        }

        // Reached once loading has finished with no person, after a null fetch result.
        if (person is null)
        {
            builder.AddMarkupContent(4,
                "<div class=\"panel text-center py-5\">" +
                "<i class=\"bi bi-person\" aria-hidden=\"true\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\"></i>\n" +
                "<div class=\"panel-title mb-1\">Person not found</div>\n" +
                "<p class=\"text-muted small mb-3\">They may have been deleted, or belong to another organisation.</p>\n" +
                "<a href=\"/people\" class=\"btn-ghost\" style=\"text-decoration:none;\">Back to the people</a></div>");
            return;
        }

        // Breadcrumb and header read person, which is non-null from here on.
        builder.OpenComponent<Breadcrumb>(5);
        builder.AddComponentParameter(6, "Items", Crumbs);
        builder.CloseComponent();

        // Each helper is wrapped in a region so its own sequence numbers can restart at 0 without
        // clashing with this method's numbers.
        builder.OpenRegion(7);
        RenderHeader(builder, person);
        builder.CloseRegion();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "row g-4");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "col-12 col-lg-6");

        builder.OpenRegion(12);
        RenderGeneralPanel(builder);
        builder.CloseRegion();

        // Puts whitespace between the two panels, which sit in the same column div.
        builder.AddMarkupContent(13, "\n\n");

        builder.OpenRegion(14);
        RenderUptimePanel(builder);
        builder.CloseRegion();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Mimics the loaded layout with placeholder blocks; only the first skeleton keeps announcing,
    /// with its label, and the rest pass announce false.
    /// </summary>
    static void RenderLoading(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        Skeleton(builder, 2, "30%", "0.8rem", label: "Loading the person…");
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex align-items-center gap-3 mb-4");
        builder.AddAttribute(6, "aria-hidden", "true");
        builder.AddMarkupContent(7, "<span class=\"skeleton\" style=\"width:42px; height:42px; border-radius:50%;\"></span>\n");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "flex-grow-1");
        Skeleton(builder, 10, "30%", "1.4rem", announce: false);
        builder.AddMarkupContent(11, "\n");
        Skeleton(builder, 12, "15%", "0.8rem", cssClass: "mt-2", announce: false);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "row g-4");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "col-12 col-lg-6");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "panel");
        Skeleton(builder, 20, "20%", "0.8rem", announce: false);
        builder.AddMarkupContent(21, "\n");
        Skeleton(builder, 22, "100%", "2rem", cssClass: "mt-3", announce: false);
        builder.AddMarkupContent(23, "\n");
        Skeleton(builder, 24, "100%", "2rem", cssClass: "mt-3", announce: false);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps one SkeletonBlock in a region keyed by the caller's sequence so repeated calls in one
    /// parent don't collide on sequence numbers 0 to 5.
    /// </summary>
    static void Skeleton(RenderTreeBuilder builder, int sequence, string width, string height,
        string? cssClass = null, bool announce = true, string? label = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SkeletonBlock>(0);
        builder.AddComponentParameter(1, "Width", width);
        builder.AddComponentParameter(2, "Height", height);
        // Optional parameters are only passed when given, so SkeletonBlock's own defaults apply
        // otherwise.
        if (label is not null)
            builder.AddComponentParameter(3, "Label", label);
        if (cssClass is not null)
            builder.AddComponentParameter(4, "Class", cssClass);
        // Announce is passed only when turning it off; true is the value omitted.
        if (!announce)
            builder.AddComponentParameter(5, "Announce", false);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    void RenderHeader(RenderTreeBuilder builder, Person shown)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-items-center gap-3 mb-4");

        builder.OpenComponent<IconButton>(2);
        builder.AddComponentParameter(3, "Icon", "bi-arrow-left");
        builder.AddComponentParameter(4, "Label", "Back to " + shown.Name);
        builder.AddComponentParameter(5, "Href", $"/people/{Id}");
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n");

        builder.AddMarkupContent(7,
            "<div aria-hidden=\"true\" style=\"width:42px; height:42px; border-radius:50%; background:var(--bg-raised); border:1px solid var(--border);\n" +
            "display:flex; align-items:center; justify-content:center; flex-shrink:0;\">" +
            "<i class=\"bi bi-person-fill\" style=\"font-size:1.3rem; color:var(--text-muted);\"></i></div>\n");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "flex-grow-1");
        builder.OpenElement(10, "h4");
        builder.AddAttribute(11, "class", "page-title mb-0");
        // AddContent encodes the name as text, unlike the markup strings around it.
        builder.AddContent(12, shown.Name);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n");
        builder.AddMarkupContent(14, "<div class=\"text-muted small\">Person Settings</div>");
        builder.CloseElement();

        builder.CloseElement();
    }

    void RenderGeneralPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "panel");
        builder.AddMarkupContent(2, $"<h5 class=\"text-muted small fw-semibold mb-3\" style=\"{SectionHeadingStyle}\">General</h5>\n\n");

        // The error shows only after a Save attempt and only while the name is blank, and it
        // clears as soon as text is typed.
        var nameMissing = showValidation && string.IsNullOrWhiteSpace(editName);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mb-3");
        builder.AddMarkupContent(5, "<label class=\"field-label\" for=\"person-name\">Name <span class=\"text-accent\" aria-hidden=\"true\">*</span></label>\n");
        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "class", "field-input");
        builder.AddAttribute(8, "id", "person-name");
        builder.AddAttribute(9, "required", true);
        builder.AddAttribute(10, "aria-required", "true");
        // Null attribute values drop the attribute entirely, so aria-invalid and aria-describedby
        // exist only while the error is shown.
        builder.AddAttribute(11, "aria-invalid", nameMissing ? "true" : null);
        builder.AddAttribute(12, "aria-describedby", nameMissing ? "person-name-error" : null);
        builder.AddAttribute(13, "value", BindConverter.FormatValue(editName));
        // Binding on oninput updates editName per keystroke, which is what lets the required-name
        // error disappear while typing.
        builder.AddAttribute(14, "oninput", EventCallback.Factory.CreateBinder(this, value => editName = value, editName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        if (nameMissing)
            builder.AddMarkupContent(15, "<div class=\"field-error\" id=\"person-name-error\" role=\"alert\">Name is required.</div>");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n\n");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "mb-4");
        builder.AddMarkupContent(19, "<label class=\"field-label\" for=\"person-description\">Description <span class=\"text-muted\" style=\"font-weight:400;\">(optional)</span></label>\n");
        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "class", "field-input");
        builder.AddAttribute(22, "id", "person-description");
        builder.AddAttribute(23, "value", BindConverter.FormatValue(editDescription));
        // The description binds on onchange, so editDescription updates when the field loses focus
        // or the change is committed, not per keystroke.
        builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, value => editDescription = value, editDescription));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Displays a failure from either Save or SaveUptime.
        if (!string.IsNullOrEmpty(saveError))
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "field-error mb-3");
            builder.AddAttribute(27, "role", "alert");
            builder.AddContent(28, saveError);
            builder.CloseElement();
        }

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "d-flex gap-2");
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "class", "btn-accent");
        // Save runs through the component's EventCallback, which re-renders when the task
        // finishes, showing validation or error state.
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddContent(35, "Save Changes");
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n");
        builder.OpenElement(37, "a");
        builder.AddAttribute(38, "href", "/people/" + Id.ToString());
        builder.AddAttribute(39, "class", "btn-ghost");
        builder.AddAttribute(40, "style", "text-decoration:none;");
        builder.AddContent(41, "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    void RenderUptimePanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "panel mt-4");
        builder.AddMarkupContent(2, $"<h5 class=\"text-muted small fw-semibold mb-3\" style=\"{SectionHeadingStyle}\">Uptime Monitoring</h5>\n\n");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mb-3 d-flex align-items-center gap-3");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "checkbox");
        builder.AddAttribute(7, "id", "chk-uptime");
        builder.AddAttribute(8, "checked", BindConverter.FormatValue(editMonitorUptime));
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, value => editMonitorUptime = value, editMonitorUptime));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n");
        builder.AddMarkupContent(11, "<label for=\"chk-uptime\" class=\"field-label mb-0\" style=\"cursor:pointer;\">Monitor uptime / heartbeat</label>");
        builder.CloseElement();

        // The threshold input is rendered only while the checkbox is ticked; unticking keeps
        // editUptimeThreshold in memory, but SaveUptime stores null.
        if (editMonitorUptime)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "mb-4");
            builder.AddMarkupContent(14, "<label class=\"field-label\" for=\"uptime-threshold\">Alert if no signal for (minutes)</label>\n");
            builder.OpenElement(15, "input");
            builder.AddAttribute(16, "type", "number");
            builder.AddAttribute(17, "inputmode", "numeric");
            builder.AddAttribute(18, "id", "uptime-threshold");
            builder.AddAttribute(19, "class", "field-input");
            builder.AddAttribute(20, "min", "1");
            builder.AddAttribute(21, "max", "10080");
            builder.AddAttribute(22, "style", "max-width:160px;");
            // Formatting and parsing with the invariant culture keep the number independent of the
            // user's locale; an empty input binds to null because the target is a nullable int.
            builder.AddAttribute(23, "value", BindConverter.FormatValue(editUptimeThreshold, CultureInfo.InvariantCulture));
            builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, value => editUptimeThreshold = value, editUptimeThreshold, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "d-flex gap-2");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", "btn-accent");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveUptime));
        builder.AddContent(31, "Save Changes");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Lets the class choose its render mode through an attribute; RenderModeAttribute only
    /// requires the Mode property overridden here.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
