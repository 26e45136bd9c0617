/*
 * Edits an arm or disarm action by choosing one arming profile from a list that is loaded once at
 * initialisation. OnInitializedAsync fills _profiles from the lookups service and then sets
 * _loaded. Until then the list is empty and the removed-profile check is held back, because an
 * empty list would make any chosen profile look deleted. The help text and the two error notes are
 * worked out from Node.ProfileId and the loaded list on each render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class ArmPlaceEditor : RuleNodeEditorBase<ArmPlaceConfig>
{
    /// <summary>
    /// This stays false during any render that runs while the profile lookup is still being
    /// awaited.
    /// </summary>
    private bool _loaded;
    private List<(int Id, string Label)> _profiles = new();
    [Inject] private RuleEditorLookups Lookups { get; set; } = null!;

    /// <summary>True when the place is armed, false when disarmed; only arming
    /// shows the refusal help.</summary>
    [Parameter] public bool Arm { get; set; } = true;

    private string? Help
    {
        get
        {
            // Before loading, or when profiles exist, arming gets the refusal help and disarming
            // gets none. Only a finished load with zero profiles shows the creation hint, and it
            // does so in both modes.
            if (!_loaded || _profiles.Count != 0) return Arm ? "Refused while a sensor of the profile is open, unless the profile allows arming anyway. A refusal is recorded in the timeline and can start a rule." : null;
            return "No profiles yet. Create them on the Arming tab of a place.";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<IdSelect>(0);
        builder.AddComponentParameter(1, "Id", Uid + "-p");
        builder.AddComponentParameter(2, "Label", "Profile");
        builder.AddComponentParameter(3, "Items", (IEnumerable<(int, string)>)_profiles);
        builder.AddComponentParameter(4, "AnyLabel", "— choose a profile —");
        builder.AddComponentParameter(5, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(6, "Value", Node.ProfileId);
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int?>(this, v =>
        {
            Node.ProfileId = v;
            return Changed();
        }));
        builder.AddComponentParameter(8, "Help", Help);
        builder.CloseComponent();

        // An arm/disarm place must act on something: a missing or removed profile
        // is flagged instead of passing as a finished action.
        if (!Node.ProfileId.HasValue)
        {
            builder.AddMarkupContent(9, "<div class=\"field-error mb-3\" role=\"alert\">Choose a profile; the action does nothing without one.</div>");
        }
        else if (_loaded && _profiles.All(p => p.Id != Node.ProfileId))
        {
            builder.AddMarkupContent(10, "<div class=\"field-error mb-3\" role=\"alert\">This profile no longer exists; the action does nothing. Choose another.</div>");
        }

        builder.OpenComponent<EditorApply>(11);
        builder.AddComponentParameter(12, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(13, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(14, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        var all = await Lookups.ProfilesAsync();
        // Only the id and label are kept, as the pairs handed to IdSelect.
        _profiles = all.Select(p => (p.Id, p.Label)).ToList();
        _loaded = true;
    }
}
