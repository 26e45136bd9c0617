/*
 * Binds the node's TTL minutes as text for a form field.
 */
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public partial class SetVariableEditor : RuleNodeEditorBase<SetVariableConfig>
{
    private string Ttl
    {
        get => Node.TtlMinutes?.ToString() ?? "";
        // Any parse result not above zero clears TTL, so "30" stores 30 and "0" stores null.
        set => Node.TtlMinutes = ParseInt(value) is > 0 and var v ? v : null;
    }
}
