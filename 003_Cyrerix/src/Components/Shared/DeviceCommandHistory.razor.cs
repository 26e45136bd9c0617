/*
 * Renders a tenant sensor's device command history, showing a skeleton table until the first load
 * finishes, a "No commands yet." message when the history is empty, and one table row per command
 * otherwise. Rows come from DeviceControlService on a thread-pool task, both at initialization and
 * whenever DeviceCommandUpdateService raises CommandUpdated for this same tenant and sensor. The
 * subscription is made before the first load and removed in Dispose. Reloaded rows are swapped in
 * and rendered through InvokeAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Devices;

namespace Cyrerix.Components.Shared;

public class DeviceCommandHistory : ComponentBase, IDisposable
{
    /// <summary>
    /// The loading skeleton and the populated table both use this header, so their columns line up.
    /// </summary>
    private const string HeaderMarkup =
        "<thead><tr><th scope=\"col\">When</th><th scope=\"col\">Command</th><th scope=\"col\">By</th><th scope=\"col\">Result</th></tr></thead>";

    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private TenantClock Clock { get; set; } = null!;
    [Inject] private DeviceCommandUpdateService CommandUpdates { get; set; } = null!;
    [Inject] private DeviceControlService Control { get; set; } = null!;

    [Parameter, EditorRequired] public int SensorId { get; set; }
    [Parameter, EditorRequired] public int TenantId { get; set; }
    /// <summary>
    /// Upper bound on the history rows requested, passed straight to HistoryAsync.
    /// </summary>
    [Parameter] public int Count { get; set; } = 20;

    /// <summary>
    /// Starts as an empty list so rendering never meets null, and each load replaces it whole
    /// rather than changing it in place.
    /// </summary>
    private List<DeviceCommand> _rows = new();

    // Hydrated guard — the table only builds once the query has actually completed. (Rows is "empty"
    // until then, as is a genuinely empty history, so an explicit flag tells the two apart.)
    private bool _loaded;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The placeholder shows 3 skeleton rows of 4 columns to match the four header cells, and
        // aria-busy marks the table as still loading.
        if (!_loaded)
        {
            builder.OpenElement(0, "table");
            builder.AddAttribute(1, "class", "data-table responsive mb-0");
            builder.AddAttribute(2, "aria-busy", "true");
            builder.AddMarkupContent(3, HeaderMarkup);
            builder.OpenElement(4, "tbody");
            builder.OpenComponent<SkeletonRows>(5);
            builder.AddComponentParameter(6, "Rows", 3);
            builder.AddComponentParameter(7, "Columns", 4);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        if (_rows.Count == 0)
        {
            builder.AddMarkupContent(8, "<div class=\"text-muted p-3\" style=\"font-size:var(--fs-sm);\">No commands yet.</div>");
            return;
        }

        builder.OpenElement(9, "table");
        builder.AddAttribute(10, "class", "data-table responsive mb-0");
        builder.AddMarkupContent(11, HeaderMarkup);
        builder.OpenElement(12, "tbody");
        // Every row reuses the same constant sequence numbers and no keys are set, so the diff
        // matches rows by position.
        foreach (var row in _rows)
        {
            var (label, icon, color) = DeviceControl.StatusOf(row.Status);

            builder.OpenElement(13, "tr");

            builder.OpenElement(14, "td");
            builder.AddAttribute(15, "data-label", "When");
            builder.OpenElement(16, "time");
            // The "o" round-trip format gives a machine-readable datetime attribute, while the
            // visible text is formatted against the tenant clock.
            builder.AddAttribute(17, "datetime", row.RequestedAt.ToString("o"));
            builder.AddContent(18, DisplayHelpers.Timestamp(row.RequestedAt, Clock));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(20, "td");
            builder.AddAttribute(21, "data-label", "Command");
            builder.AddContent(22, DeviceControlService.Describe(row.Command, DeviceControlService.ArgsOf(row)));
            // Only commands with a scheduled revert get the extra "Reverts at" line.
            if (row.RevertAt is DateTime revertAt)
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "text-muted x-small");
                builder.AddContent(25, "Reverts at ");
                builder.AddContent(26, DisplayHelpers.TimestampShort(revertAt, Clock));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(28, "td");
            builder.AddAttribute(29, "data-label", "By");
            builder.AddContent(30, By(row));
            builder.CloseElement();

            builder.OpenElement(32, "td");
            builder.AddAttribute(33, "data-label", "Result");
            builder.OpenElement(34, "i");
            builder.AddAttribute(35, "class", "bi " + icon + " me-1");
            builder.AddAttribute(36, "style", "color:var(" + color + ");");
            builder.AddAttribute(37, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddContent(38, label);
            // Error text appears under the status label only when it is non-empty.
            if (!string.IsNullOrEmpty(row.Error))
            {
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "text-muted x-small");
                builder.AddContent(41, row.Error);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private Task<List<DeviceCommand>> LoadRowsAsync()
    {
        // Hop the query off the Blazor sync context so the circuit dispatcher stays free.
        var tenantId = TenantId;
        var sensorId = SensorId;
        var count = Count;
        return Task.Run(() => Control.HistoryAsync(sensorId, tenantId, count));
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the first await means an update that arrives during the initial load
        // also triggers a reload.
        CommandUpdates.CommandUpdated += OnCommandUpdated;
        _rows = await LoadRowsAsync();
        _loaded = true;
    }

    private async Task OnCommandUpdated(int tenantId, int sensorId)
    {
        // The event fires for every tenant and sensor, so updates about any other pair are
        // ignored.
        if (tenantId != TenantId || sensorId != SensorId) return;

        try
        {
            // Re-query the same tenant/sensor/count the history was built for, only when this
            // update is actually about it, then force a fresh render with the new rows — no polling.
            var rows = await LoadRowsAsync();
            // The handler can run off the renderer's context, so the rows are assigned and
            // StateHasChanged is called through InvokeAsync.
            await InvokeAsync(() =>
            {
                _rows = rows;
                _loaded = true;
                StateHasChanged();
            });
        }
        catch (Exception ex)
        {
            // Failures are reported instead of rethrown, which leaves the previously loaded rows
            // on screen.
            UiErrors.Report(ex, "DeviceCommandHistory.OnCommandUpdated");
        }
    }

    /// <summary>
    /// A Rule command with no RuleName and RuleId 7 shows "Rule: 7". Any source other than User or
    /// Rule shows "Automatic revert".
    /// </summary>
    private static string By(DeviceCommand r) => r.Source switch
    {
        DeviceCommandSource.User => r.UserName ?? "User",
        DeviceCommandSource.Rule => $"Rule: {r.RuleName ?? r.RuleId?.ToString() ?? "?"}",
        _ => "Automatic revert",
    };

    /// <summary>
    /// After this, the service's event no longer holds a delegate into this component once it is
    /// removed.
    /// </summary>
    public void Dispose() => CommandUpdates.CommandUpdated -= OnCommandUpdated;
}
