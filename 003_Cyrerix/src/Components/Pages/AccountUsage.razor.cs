/*
 * Loads a tenant's usage statistics once after the first render, taking the tenant id from the
 * signed-in user's claims and fetching through a section loader that applies results on the
 * renderer and reports errors.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Pages;

public partial class AccountUsage : IDisposable
{
    [Inject] private ILogger<AccountUsage> Log { get; set; } = default!;
    [Inject] private UiErrors UiErrors { get; set; } = default!;
    [Inject] private SensorDataService SensorDataService { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;

    private SectionLoader? sections;

    private bool usageLoaded;
    private SensorDataService.UsageStats? usageStats;

    protected override void OnInitialized()
    {
        // Each state change is wrapped in InvokeAsync so it runs on the component's dispatcher
        // before re-rendering.
        sections = new SectionLoader("AccountUsage", Log, a => InvokeAsync(() =>
        {
            a();
            StateHasChanged();
        }), UiErrors.Report);
    }

    public void Dispose() => sections?.Dispose();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Without this guard, the re-render from StateHasChanged would start the fetch again.
        if (!firstRender)
        {
            return;
        }

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // A missing or non-numeric tenant_id claim becomes 0, which is still passed to the fetch.
        var tenantId = int.TryParse(authState.User.FindFirst("tenant_id")?.Value, out var t) ? t : 0;

        sections!.Begin();
        await sections.Section("usage",
            () => SensorDataService.GetUsageStatsAsync(tenantId),
            s => usageStats = s,
            () => usageLoaded = true);
        sections.LogSummary("loaded", tenantId);
    }
}
