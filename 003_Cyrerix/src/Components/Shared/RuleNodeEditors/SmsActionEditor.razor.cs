/*
 * Binds text fields to an SMS action node's recipient list and message template.
 */
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public partial class SmsActionEditor : RuleNodeEditorBase<SmsActionConfig>
{
    private string Numbers
    {
        get => string.Join("\n", Node.To);
        // Separators, trimming, blank removal and Distinct turn "a, b;a" into [a, b], which the
        // getter shows one per line.
        set => Node.To = [.. value.Split(['\n', ',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Distinct()];
    }

    private string Message
    {
        get => Node.MessageTemplate ?? "";
        // Whitespace-only text is stored as null.
        set => Node.MessageTemplate = string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
