using Microsoft.AspNetCore.Components;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public partial class ThresholdEditor : RuleNodeEditorBase<ThresholdCondition>
{
    // Friendly words for the operator dropdown — only the display changes.
    internal static string OpName(ComparisonOperator op) => op switch
    {
        ComparisonOperator.Gt => "greater than",
        ComparisonOperator.Gte => "greater or equal",
        ComparisonOperator.Lt => "less than",
        ComparisonOperator.Lte => "less or equal",
        ComparisonOperator.Eq => "equal",
        _ => "not equal",
    };
}
