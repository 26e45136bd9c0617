using Microsoft.AspNetCore.Components;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

/// <summary>Editor for <see cref="Models.ValueRateCondition"/> — how much a value must
/// change over its last N readings.</summary>
public partial class ValueRateEditor : RuleNodeEditorBase<Models.ValueRateCondition>
{
}
