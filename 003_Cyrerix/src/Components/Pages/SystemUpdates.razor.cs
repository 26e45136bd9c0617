/*
 * Blazor page logic that shows the updater service's status by reading it from files in the app's
 * data directory and lets system admins queue update actions by writing request files there.
 * Initialization builds the file accessor, checks admin rights and reads the status once. A
 * five-second timer then re-reads the status and re-renders only when its UpdatedUtc timestamp
 * changes. Request rechecks admin rights before writing and reports the result through UiErrors.
 * Dispose stops the timer.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Updater;

namespace Cyrerix.Components.Pages;

/// <summary>
/// System → Updates: what version this server runs, what the updater service reports
/// (up to date / waiting for approval or a window / downloading / testing / installing /
/// rolling back / blocked), history, and — for system Owners and Admins — approve, skip,
/// retry and check actions.
///
/// The web app never installs anything itself: the actions write a request file the
/// updater service picks up. The status shown comes from the updater's files.
/// </summary>
[Authorize]
public partial class SystemUpdates : IDisposable
{
    /// <summary>
    /// Last status read from the updater's files; null when ReadStatus finds nothing.
    /// </summary>
    private UpdateStatus? status;
    private bool isAdmin;
    private bool busy;
    private System.Threading.Timer? refresh;
    /// <summary>
    /// Created once in OnInitializedAsync; RefreshAsync and Request assume it exists, hence the
    /// null-forgiving operator.
    /// </summary>
    private UpdateFiles? files;

    private List<BreadcrumbItem> Crumbs => new()
    {
        new BreadcrumbItem("Dashboard", "/"),
        new BreadcrumbItem("Updates", null),
    };

    protected override async Task OnInitializedAsync()
    {
        var dataDir = DataPaths.DataDirFrom(Config, AppContext.BaseDirectory);
        files = new UpdateFiles(dataDir);
        isAdmin = await System.IsSystemAdminAsync();
        // The first read comes before the timer starts, so the first render already has a status
        // instead of waiting five seconds.
        status = files.ReadStatus();
        // Pick up the updater's changes without reloading — read-only file check.
        refresh = new System.Threading.Timer(_ => _ = RefreshAsync(), null,
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Runs on a timer thread, so the re-render goes through InvokeAsync. ObjectDisposedException
    /// is swallowed because a tick can still run after the page is disposed.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            var next = files!.ReadStatus();
            // The timestamp is the only change test. If both values are null they compare equal
            // and nothing renders; if a status first appears, they differ and the page updates.
            if (next?.UpdatedUtc == status?.UpdatedUtc) return;
            status = next;
            await InvokeAsync(StateHasChanged);
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { UiErrors.Report(ex, "SystemUpdates.Refresh"); }
    }

    /// <summary>
    /// Admin rights are checked again here, not just when the page loads. Only IO and access errors
    /// become a UI message; other exceptions propagate, though busy is always reset.
    /// </summary>
    private async Task Request(UpdateAction action, string? version)
    {
        if (!await System.RequireSystemAdminAsync("SystemUpdates." + action)) return;
        busy = true;
        try
        {
            // Actor may be null when the identity has no name; the request is still written.
            var actor = (await AuthState.GetAuthenticationStateAsync()).User.Identity?.Name;
            files!.WriteRequest(new UpdateRequest(
                action.ToString().ToLowerInvariant(), version, actor, DateTime.UtcNow));
            // The default arm covers Check, which carries no version.
            UiErrors.Notify(action switch
            {
                UpdateAction.Approve => $"Cyrerix {version} approved — the updater installs it within a minute",
                UpdateAction.Skip => $"Version {version} skipped",
                UpdateAction.Unskip => $"Version {version} offered again",
                UpdateAction.Retry => $"Version {version} will be retried",
                _ => "The updater checks for a new version within a minute",
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            UiErrors.Error("Could not reach the updater: " + ex.Message);
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Any mode not listed is shown as its raw string.
    /// </summary>
    private static string ModeText(string mode) => mode switch
    {
        "Approve" => "Install after approval",
        "Auto" => "Install automatically",
        "Off" => "Off",
        _ => mode,
    };

    /// <summary>
    /// Any outcome not listed, including unknown ones, is shown as "Failed".
    /// </summary>
    private static string OutcomeText(string outcome) => outcome switch
    {
        "Installed" => "Installed",
        "RolledBack" => "Rolled back",
        "RollbackFailed" => "Rollback failed",
        _ => "Failed",
    };

    /// <summary>
    /// Any state not listed is shown as "Idle".
    /// </summary>
    private static string StateTitle(UpdateStatus s) => s.State switch
    {
        UpdaterState.UpToDate => "Up to date",
        UpdaterState.WaitingForApproval => "Update available",
        UpdaterState.Available => "Update starting soon",
        UpdaterState.WaitingForWindow => "Waiting for the update window",
        UpdaterState.WaitingForViewers => "Waiting for live viewers to leave",
        UpdaterState.Checking => "Checking for updates…",
        UpdaterState.Downloading => "Downloading…",
        UpdaterState.Preflight => "Testing the new version…",
        UpdaterState.Installing => "Installing…",
        UpdaterState.HealthCheck => "Starting the new version…",
        UpdaterState.RollingBack => "Rolling back…",
        UpdaterState.Blocked => "No update will be installed",
        UpdaterState.Failed => "Update problem",
        _ => "Idle",
    };

    public void Dispose() => refresh?.Dispose();

    /// <summary>
    /// Renaming a member changes the action string the updater receives.
    /// </summary>
    private enum UpdateAction
    {
        Approve,
        Skip,
        Unskip,
        Retry,
        Check,
    }
}
