/*
 * Counts the given sensors by status and passes the three totals to SensorStatusCountPills.Render
 * to draw them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared;

public class SensorStatusPills : ComponentBase
{
    [Parameter, EditorRequired] public ICollection<Sensor> Sensors { get; set; } = new List<Sensor>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        int online = Sensors.Count(s => s.Status == SensorStatus.Online);
        int problem = Sensors.Count(s => s.Status is SensorStatus.Warning or SensorStatus.Offline);
        // Every sensor that is neither online nor warning or offline counts as unknown, so the
        // three totals add up to Sensors.Count.
        int unknown = Sensors.Count - online - problem;

        SensorStatusCountPills.Render(builder, online, problem, unknown);
    }
}
