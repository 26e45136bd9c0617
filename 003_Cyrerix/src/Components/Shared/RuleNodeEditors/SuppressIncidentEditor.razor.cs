namespace Cyrerix.Components.Shared.RuleNodeEditors;

/// <summary>Suppress Incident node — resolves the ongoing incident (all-clear): nothing to configure.</summary>
public partial class SuppressIncidentEditor : RuleNodeEditorBase<object>;
