namespace Cyrerix.Components.Shared;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Cyrerix.Models;
using Cyrerix.Services;

/// <summary>
/// The thresholds card of the sensor detail: the high and low limit and the hysteresis. A
/// reading crossing a limit raises a "limit exceeded" event once — the first reading back
/// inside raises its restore. A rule can react to that event without a value check ("Only
/// when a sensor's own limit is crossed"). Clearing a field removes the limit; a bad entry is
/// refused by the service with its message shown here.
/// </summary>
public class SensorThresholds : ComponentBase, IDisposable
{
    /// <summary>The sensor being edited.</summary>
    [Parameter, EditorRequired] public Sensor Sensor { get; set; } = null!;

    /// <summary>The tenant the sensor belongs to.</summary>
    [Parameter, EditorRequired] public int TenantId { get; set; }

    [Inject] private ILogger<SensorThresholds> Log { get; set; } = null!;
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private TenantAccess Access { get; set; } = null!;
    [Inject] private SensorDataService DataService { get; set; } = null!;

    private double? editHighLimit, editLowLimit, editHysteresis;
    private string? limitsError;

    // "What the sensor usually reports" — the statistics the warnings below the fields are
    // drawn from. statsDays is the period in days.
    private ReadingStats? stats;
    private bool statsLoaded;
    private int statsDays = 7;

    /// <summary>Loads the sections of the thresholds card — the reading statistics.</summary>
    private SectionLoader? sections;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "panel mb-4");
        builder.AddMarkupContent(2, "<h5 class=\"text-muted fw-semibold mb-3\" style=\"text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);\">Thresholds</h5>");
        builder.AddMarkupContent(3, "<p class=\"text-muted small\">A reading above the high limit or below the low limit raises a <em>limit exceeded</em> event, once, when the sensor crosses it. The first reading back inside raises its restore. Leave a field empty for no limit on that side. A rule can react to the event without a value check: choose \"Only when a sensor's own limit is crossed\" as its trigger.</p>");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "row g-2 mb-3");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "col-6");
        builder.OpenRegion(8);
        RenderLimitField(builder, "limit-low", "Low limit", editLowLimit, v => editLowLimit = v, false);
        builder.CloseRegion();
        builder.CloseElement();
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "col-6");
        builder.OpenRegion(11);
        RenderLimitField(builder, "limit-high", "High limit", editHighLimit, v => editHighLimit = v, false);
        builder.CloseRegion();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "mb-3");
        builder.OpenRegion(14);
        RenderLimitField(builder, "limit-hysteresis", "Hysteresis", editHysteresis, v => editHysteresis = v, true);
        builder.CloseRegion();
        builder.AddMarkupContent(15, "<div class=\"field-help\">How far inside a limit a reading must come back before the restore. With a high limit of 30 and a hysteresis of 2, the sensor is restored at 28 or below; readings between 28 and 30 change nothing. Keeps a sensor hovering around a limit from raising an event on every wobble. Empty = restore as soon as the reading is inside.</div>");
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "mb-3");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "d-flex flex-wrap align-items-center gap-2 mb-2");
        builder.AddMarkupContent(20, "<label class=\"field-label mb-0\" for=\"limit-period\">What the sensor usually reports, over the last</label>");
        builder.OpenElement(21, "select");
        builder.AddAttribute(22, "id", "limit-period");
        builder.AddAttribute(23, "class", "field-input");
        builder.AddAttribute(24, "style", "max-width:140px;");
        builder.AddAttribute(25, "value", BindConverter.FormatValue(statsDays));
        // The binder parses the option value to an int before the lambda runs. The period is
        // stored first so LoadStatsAsync reads the new value.
        builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, async (int days) =>
        {
            statsDays = days;
            await LoadStatsAsync();
        }, statsDays));
        // Lets the binder keep the select's value attribute in step with statsDays when the change
        // comes from the browser.
        builder.SetUpdatesAttributeName("value");
        // The option values must parse as whole days, since statsDays is an int used with
        // TimeSpan.FromDays.
        foreach (var (value, text) in new[] { ("1", "day"), ("7", "7 days"), ("30", "30 days"), ("90", "90 days") })
        {
            builder.OpenElement(27, "option");
            builder.AddAttribute(28, "value", value);
            builder.AddContent(29, text);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Three states: statsLoaded false means a load is running, including after a period
        // change; loaded with null stats means the period had no readings.
        if (!statsLoaded)
        {
            builder.OpenComponent<SkeletonBlock>(30);
            builder.AddComponentParameter(31, "Width", "100%");
            builder.AddComponentParameter(32, "Height", "3.2rem");
            builder.AddComponentParameter(33, "Label", "Reading the sensor's history…");
            builder.CloseComponent();
        }
        else if (stats is null)
        {
            builder.AddMarkupContent(34, "<div class=\"text-muted small\">No readings in this period yet.</div>");
        }
        else
        {
            builder.OpenElement(35, "dl");
            builder.AddAttribute(36, "class", "row g-1 small mb-1");
            builder.AddAttribute(37, "aria-label", "Statistics of the readings");
            var rows = new[]
            {
                ("Lowest", stats.Min),
                ("Usually above (5th percentile)", stats.P05),
                ("Average", stats.Average),
                ("Usually below (95th percentile)", stats.P95),
                ("Highest", stats.Max),
            };
            foreach (var (term, value) in rows)
            {
                builder.OpenElement(38, "dt");
                builder.AddAttribute(39, "class", "col-6 col-sm-5 fw-normal text-muted");
                builder.AddContent(40, term);
                builder.CloseElement();
                builder.OpenElement(41, "dd");
                builder.AddAttribute(42, "class", "col-6 col-sm-7 mb-0");
                builder.AddContent(43, StatText(value));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "field-help");
            builder.AddContent(46, stats.Count.ToString("N0"));
            builder.AddContent(47, " readings");
            // StatsSampleCap is the sample size the text reports when the service marks the stats as
            // sampled.
            builder.AddContent(48, stats.Sampled ? $"; the percentiles are from the newest {SensorDataService.StatsSampleCap:N0}" : "");
            builder.AddContent(49, ". Readings in another unit than ");
            builder.AddContent(50, string.IsNullOrEmpty(Sensor.Unit) ? "the sensor's" : Sensor.Unit);
            builder.AddContent(51, " are left out.");
            builder.CloseElement();

            // The warnings are worked out from the unsaved edit values, so they update as the user
            // types, before anything is saved.
            foreach (string warning in LimitWarnings(stats))
            {
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "mt-1");
                builder.AddAttribute(54, "role", "status");
                builder.AddAttribute(55, "style", "color:var(--warning); font-size:var(--fs-sm);");
                builder.AddMarkupContent(56, "<i class=\"bi bi-exclamation-triangle me-1\" aria-hidden=\"true\"></i>");
                builder.AddContent(57, warning);
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        if (limitsError != null)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "mb-3");
            builder.AddAttribute(60, "role", "alert");
            builder.AddAttribute(61, "style", "color:var(--danger); font-size:var(--fs-sm);");
            builder.AddContent(62, limitsError);
            builder.CloseElement();
        }

        builder.OpenElement(63, "button");
        builder.AddAttribute(64, "type", "button");
        builder.AddAttribute(65, "class", "btn-accent");
        builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveLimits));
        builder.AddContent(67, "Save Thresholds");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>One compact number field of the card; the hysteresis field has a floor of 0
    /// and a "0" placeholder.</summary>
    private void RenderLimitField(RenderTreeBuilder builder, string id, string label, double? value,
        Action<double?> setValue, bool hysteresis)
    {
        builder.OpenComponent<NumberField>(0);
        builder.AddComponentParameter(1, "Id", id);
        builder.AddComponentParameter(2, "Label", LimitLabel(label));
        builder.AddComponentParameter(3, "Compact", true);
        // Only the hysteresis gets a floor. Limits may be negative, since a low limit can be below
        // zero.
        if (hysteresis)
        {
            builder.AddComponentParameter(4, "Min", 0d);
            builder.AddComponentParameter(5, "Placeholder", "0");
        }
        // The step affects only the spinner buttons; typed values with more decimals still pass
        // through to the service.
        builder.AddComponentParameter(6, "Step", 0.1);
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<double?>(this, setValue));
        builder.CloseComponent();
    }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        // The render callback runs each section result through InvokeAsync and re-renders, because
        // the loads finish off the renderer's sync context.
        sections = new SectionLoader("SensorThresholds", Log,
            a => InvokeAsync(() => { a(); StateHasChanged(); }), UiErrors.Report);
        editHighLimit = Sensor.HighLimit;
        editLowLimit = Sensor.LowLimit;
        editHysteresis = Sensor.LimitHysteresis;
        // Begin must come before the first Section call. The returned task is discarded because
        // results reach the card through the render callback.
        sections.Begin();
        _ = LoadStatsAsync();
    }
    /// <summary>The field label for one of the sensor's limits: the limit names its side, the
    /// unit completes it ("High limit (°C)").</summary>
    private string LimitLabel(string what) => string.IsNullOrEmpty(Sensor.Unit) ? what : what + " (" + Sensor.Unit + ")";

    /// <summary>One statistic as text: the value with the sensor's unit, or a dash when the
    /// period over which the stats were taken had nothing.</summary>
    private string StatText(double? v) => v is null ? "—"
        : (v.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + Sensor.Unit).TrimEnd();

    /// <summary>
    /// Warnings about configured limits that the sensor's own history speaks against — only
    /// ever read against the limits being edited (the saved ones when untouched).
    /// </summary>
    private List<string> LimitWarnings(ReadingStats s)
    {
        var w = new List<string>();
        // A high limit at or below the 95th percentile means most readings already reach it. For
        // example, with p95 = 31 and a high limit of 30 this warns. Either side without a value is
        // skipped.
        if (editHighLimit is { } h && s.P95 is { } p95 && h <= p95)
            w.Add("The high limit is inside the usual range (the sensor is normally below " + StatText(p95) +
                  "): it will be crossed often.");
        // Mirror of the high side: a low limit at or above the 5th percentile means most readings
        // already reach it.
        if (editLowLimit is { } l && s.P05 is { } p05 && l >= p05)
            w.Add("The low limit is inside the usual range (the sensor is normally above " + StatText(p05) +
                  "): it will be crossed often.");
        return w;
    }

    /// <summary>
    /// Loads the reading statistics for the selected period. Until they are in, the card shows a
    /// skeleton box in their place.
    /// </summary>
    private Task LoadStatsAsync()
    {
        // Id, tenant and period are copied before the call, so the request keeps the values of
        // this moment even if the parameters or the selected period change while it runs.
        int sensorId = Sensor.Id, tenantId = TenantId;
        TimeSpan period = TimeSpan.FromDays(statsDays);
        // Setting this first brings the skeleton back on every reload, so stats from the old
        // period never show under the new period.
        statsLoaded = false;
        // The section calls the assignment with the loaded stats, and the last callback sets
        // statsLoaded. Reading the stats is only trusted once statsLoaded is true.
        return sections!.Section("stats",
            () => DataService.GetSensorReadingStatsAsync(sensorId, tenantId, period),
            s => stats = s, () => statsLoaded = true);
    }

    private async Task SaveLimits()
    {
        // Returns without saving or clearing the last error when edit access is refused.
        if (!await Access.RequireEditAsync("SensorThresholds.SaveLimits"))
            return;
        // The old error is cleared before the call, so a successful save leaves no stale message.
        limitsError = null;
        try
        {
            await DataService.UpdateSensorLimitsAsync(Sensor.Id, TenantId, editHighLimit, editLowLimit, editHysteresis);
        }
        catch (ArgumentException ex)
        {
            // The service's message names what is wrong.
            limitsError = ex.Message;
            // On a refused entry the Sensor model and the fields stay as they were, so the user
            // can correct the entry.
            return;
        }
        catch (UnauthorizedAccessException)
        {
            // An access failure is shown as not found, so the card does not reveal whether the
            // sensor exists for another tenant.
            limitsError = "The sensor was not found.";
            return;
        }
        // The shared Sensor is updated only after the service accepted the values.
        Sensor.HighLimit = editHighLimit;
        Sensor.LowLimit = editLowLimit;
        // No limits → no hysteresis.
        Sensor.LimitHysteresis = editHighLimit is null && editLowLimit is null || editHysteresis == 0
            ? null : editHysteresis;
        // Shown back normalised: the field is emptied when the limits are gone.
        editHysteresis = Sensor.LimitHysteresis;
        UiErrors.Notify("Thresholds saved");
    }

    /// <inheritdoc />
    public void Dispose() => sections!.Dispose();
}
