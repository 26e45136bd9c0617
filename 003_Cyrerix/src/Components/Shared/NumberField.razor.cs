/*
 * A numeric input that shows its value in invariant culture and turns typed text back into a
 * finite double, or null, reporting every change through ValueChanged.
 */
using Microsoft.AspNetCore.Components;

namespace Cyrerix.Components.Shared;

public partial class NumberField : ComponentBase
{
    [Parameter, EditorRequired]
    public string Id { get; set; } = "";

    [Parameter, EditorRequired]
    public string Label { get; set; } = "";

    [Parameter]
    public double? Value { get; set; }

    [Parameter]
    public EventCallback<double?> ValueChanged { get; set; }

    [Parameter]
    public string? Placeholder { get; set; }

    [Parameter]
    public double Min { get; set; } = double.MinValue;

    [Parameter]
    public double Max { get; set; } = double.MaxValue;

    [Parameter]
    public double Step { get; set; } = 1;

    [Parameter]
    public bool ReadOnly { get; set; }

    [Parameter]
    public bool Compact { get; set; }

    /// <summary>
    /// Null for no value or for the extreme double bounds, so those render blank; otherwise up to
    /// three decimals with a dot, e.g. 2.50 gives "2.5" and 1.23456 gives "1.235".
    /// </summary>
    private static string? Fmt(double? v) =>
        v.HasValue && v.Value > double.MinValue && v.Value < double.MaxValue
            ? v.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            : null;

    private Task Changed(ChangeEventArgs e)
    {
        var raw = e.Value?.ToString();
        // Invariant float parsing with no thousands separators: "1e3" gives 1000, but "1,5", empty
        // text, NaN or infinity all become null.
        Value = double.TryParse(
            raw,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var n) && double.IsFinite(n)
                ? n
                : null;

        return ValueChanged.InvokeAsync(Value);
    }
}
