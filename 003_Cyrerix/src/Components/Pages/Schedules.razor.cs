/*
 * Blazor page that lists the signed-in tenant's schedules, shows each one's next start or end, and
 * deletes a schedule picked for removal. After the first render it reads the tenant id from the
 * "tenant_id" claim and calls Load. Load runs two sections through a SectionLoader, one for edit
 * permission and one for the rows, and each section's callback sets its own field. Deletion checks
 * edit access again, calls the service and then reloads the list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Schedules;
using Microsoft.Extensions.Logging;

namespace Cyrerix.Components.Pages;

[Authorize]
public partial class Schedules : IDisposable
{
    private List<ScheduleRow> rows = [];
    private bool rowsLoaded;
    private bool canEdit;
    private bool deleting;
    private int tenantId;
    private ScheduleRow? toDelete;

    [Inject] private ILogger<Schedules>? Log { get; set; }
    [Inject] private UiErrors? UiErrors { get; set; }
    [Inject] private NavigationManager? Nav { get; set; }
    [Inject] private TenantAccess? Access { get; set; }
    [Inject] private AuthenticationStateProvider? AuthStateProvider { get; set; }
    [Inject] private TenantClock? Clock { get; set; }
    [Inject] private ScheduleService? ScheduleSvc { get; set; }

    /// <summary>
    /// Created in OnInitialized, so it is null until then; Dispose relies on that having run.
    /// </summary>
    private SectionLoader sections = null!;

    // Keyboard activation for rows styled as links: link semantics without <a> markup. Enter or Space
    // navigates to the row's detail page, mirroring a real link, so a keyboard-only user reaches the
    // page the same way a click gets them to it.
    private void RowKey(KeyboardEventArgs e, string href)
    {
        if (e.Key is "Enter" or " ")
        {
            Nav!.NavigateTo(href);
        }
    }

    /// <summary>
    /// Each section result is applied through InvokeAsync and followed by StateHasChanged, so every
    /// section re-renders as soon as it finishes; failures go to UiErrors.Report.
    /// </summary>
    protected override void OnInitialized() =>
        sections = new SectionLoader("Schedules", Log!, a => InvokeAsync(() => { a(); StateHasChanged(); }), UiErrors!.Report);

    public void Dispose() => sections.Dispose();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A nonzero tenantId means loading already happened. A missing or non-numeric claim leaves
        // tenantId at 0.
        if (!firstRender || tenantId != 0)
        {
            return;
        }
        var auth = await AuthStateProvider!.GetAuthenticationStateAsync();
        tenantId = int.TryParse(auth.User.FindFirst("tenant_id")?.Value, out var id) ? id : 0;
        await Load();
    }

    private async Task Load()
    {
        sections.Begin();
        // Copies the tenant and zone so the lambdas below use the values from when this load
        // began.
        var tenant = tenantId;
        var zone = Clock!.Zone;

        var access = sections.Section("access", () => Access!.CanEditAsync(), v => canEdit = v);
        var listTask = sections.Section("schedules",
            () => ScheduleSvc!.GetRowsAsync(tenant, zone, DateTime.UtcNow),
            r => rows = r, () => rowsLoaded = true);

        await sections.WhenAll(access, listTask);
        sections.LogSummary("loaded", tenant);
    }

    // The next change as text, in the schedule's own time zone (where the grid is defined, and where
    // the operator looking at it expects "Monday 09:00" to mean).
    private string NextChange(ScheduleRow row)
    {
        if (row.Next is not { } next)
        {
            return "—";
        }
        // A null or unrecognised zone id falls back to the tenant clock's zone.
        var zone = row.TimeZoneId is not null && TenantTimeZones.TryFind(row.TimeZoneId, out var z) ? z : Clock!.Zone;
        var verb = next.Edge == ScheduleEdge.Start ? "Starts" : "Ends";
        return $"{verb} {DisplayHelpers.TimestampShort(next.AtUtc, zone)}";
    }

    private async Task DeleteSchedule()
    {
        if (toDelete is null)
        {
            return;
        }
        // Kept in a local because toDelete is cleared on several paths around the awaits.
        var schedule = toDelete;
        if (!await Access!.RequireEditAsync("Schedules.DeleteSchedule"))
        {
            toDelete = null;
            return;
        }
        deleting = true;
        try
        {
            await ScheduleSvc!.DeleteAsync(tenantId, schedule.Id);
            UiErrors!.Notify($"Schedule {schedule.Name} deleted");
            toDelete = null;
            await Load();
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException)
        {
            toDelete = null;
            UiErrors!.Error(e.Message);
        }
        finally
        {
            deleting = false;
        }
    }
}
