using Microsoft.AspNetCore.Components;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public partial class VariableThresholdEditor : RuleNodeEditorBase<Models.VariableThresholdCondition>
{
}
