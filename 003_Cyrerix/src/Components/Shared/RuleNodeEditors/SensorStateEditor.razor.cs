/*
 * Editor code for a sensor-state condition node; during initialization it fills an id/name sensor
 * list from the injected lookups.
 */
using Microsoft.AspNetCore.Components;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public partial class SensorStateEditor : RuleNodeEditorBase<SensorStateCondition>
{
    [Inject] private RuleEditorLookups Lookups { get; set; } = default!;

    private List<(int Id, string Name)> _sensors = [];

    protected override async Task OnInitializedAsync()
    {
        var sensors = await Lookups.SensorsAsync();
        // Until this assignment runs after the await, any render sees the empty initial list.
        _sensors = sensors.Select(s => (s.Id, s.Name)).ToList();
    }
}
