using Microsoft.AspNetCore.Components;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public partial class SolarEditor : RuleNodeEditorBase<SolarCondition>
{
}
