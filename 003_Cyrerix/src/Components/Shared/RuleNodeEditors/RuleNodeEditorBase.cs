using Microsoft.AspNetCore.Components;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

/// <summary>
/// Base of the rule-node property editors: exposes the node being edited, the
/// auto-commit and read-only switches, and helpers to apply changes.
/// </summary>
public abstract class RuleNodeEditorBase<T> : ComponentBase where T : class
{
    /// <summary>The node being edited.</summary>
    [Parameter, EditorRequired] public T Node { get; set; } = null!;

    /// <summary>Raised after the node's properties have been applied (used to persist).</summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// When <c>false</c> immediate controls (toggles, chips, selects) do not commit on
    /// change; the panel applies the node via the shared Apply button
    /// (<c>EditorApply</c>). Text inputs always defer until blur or Apply.
    /// </summary>
    [Parameter] public bool AutoCommit { get; set; }

    /// <summary>Render the property controls but make them non-editable (disabled).</summary>
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>Stable per-instance id prefix so each control's
    /// <c>for</c>/<c>id</c> label association stays unique across the page.</summary>
    protected string Uid { get; } = "re" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Apply the node's properties now (used by the shared Apply button).</summary>
    protected Task Commit() => OnChanged.InvokeAsync();

    /// <summary>Commits right away when <see cref="AutoCommit"/> is set; immediate
    /// controls (toggles, selects, chips) call this as they change.</summary>
    protected Task Changed() => AutoCommit ? Commit() : Task.CompletedTask;

    /// <summary>Adds the item to the list when absent, removes it when present.</summary>
    protected Task Toggle<TItem>(List<TItem> list, TItem item)
    {
        // List.Remove returns false when the item is absent, so one call both tests membership and
        // removes; an absent item is appended at the end. Only the first equal occurrence is
        // removed, so a list holding duplicates keeps the rest.
        if (!list.Remove(item)) list.Add(item);
        // Goes through Changed rather than Commit, so with AutoCommit off the toggled list waits
        // for the Apply button.
        return Changed();
    }

    /// <summary>
    /// Enum value as an <c>&lt;option value&gt;</c> string, or <c>null</c> when unset.
    /// </summary>
    protected static string? Str<TEnum>(TEnum? value) where TEnum : struct, Enum
        => value.HasValue ? value.Value.ToString() : (string?)null;

    /// <summary>Parses a select/radio value back into an enum value, or <c>null</c> for the
    /// blank "any" option.</summary>
    protected static TEnum? ParseEnum<TEnum>(string? value) where TEnum : struct, Enum
        => Enum.TryParse<TEnum>(value, out var e) ? e : null;

    /// <summary>
    /// Parses an integer text field, or returns <c>null</c> when it isn't a number.
    /// </summary>
    protected static int? ParseInt(string? value) => int.TryParse(value, out var i) ? i : (int?)null;
}
