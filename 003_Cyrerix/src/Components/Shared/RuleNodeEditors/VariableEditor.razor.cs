/*
 * Edits a variable condition, showing its optional equals value as plain text.
 */
using Microsoft.AspNetCore.Components;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public partial class VariableEditor : RuleNodeEditorBase<Models.VariableCondition>
{
    private string EqualsText
    {
        get => Node.EqualsValue ?? "";
        // Empty input is stored as null, and null reads back as empty text.
        set => Node.EqualsValue = string.IsNullOrEmpty(value) ? null : value;
    }
}
