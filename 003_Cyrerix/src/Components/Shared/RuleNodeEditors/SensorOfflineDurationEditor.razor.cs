/*
 * Blazor editor code for a sensor-offline-duration condition node; during initialization it loads
 * sensors through the injected lookups into an id/name list.
 */
using Microsoft.AspNetCore.Components;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public partial class SensorOfflineDurationEditor : RuleNodeEditorBase<SensorOfflineDurationCondition>
{
    [Inject] private RuleEditorLookups Lookups { get; set; } = default!;

    private List<(int Id, string Name)> _sensors = [];

    protected override async Task OnInitializedAsync()
    {
        var sensors = await Lookups.SensorsAsync();
        // Keeps only Id and Name. The list is empty until the lookup finishes, so an early render
        // may show no sensors.
        _sensors = sensors.Select(s => (s.Id, s.Name)).ToList();
    }
}
