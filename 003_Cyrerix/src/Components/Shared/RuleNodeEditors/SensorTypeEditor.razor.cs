using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public partial class SensorTypeEditor : RuleNodeEditorBase<SensorTypeCondition>;
