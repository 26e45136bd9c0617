using Microsoft.AspNetCore.Components;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public partial class TimeOfDayEditor : RuleNodeEditorBase<TimeOfDayCondition>
{
    /// <summary>
    /// The window as wall-clock <see cref="TimeOnly"/>s for the two <c>type="time"</c> inputs. The bounds live on
    /// the node as minutes-since-midnight.
    /// </summary>
    private TimeOnly From
    {
        get => Clock(Node.FromMinutes);
        // Seconds are dropped, so the stored bound is whole minutes since midnight.
        set => Node.FromMinutes = value.Hour * 60 + value.Minute;
    }

    private TimeOnly To
    {
        get => Clock(Node.ToMinutes);
        set => Node.ToMinutes = value.Hour * 60 + value.Minute;
    }

    private static TimeOnly Clock(int minutes)
    {
        // Double modulo maps any int into 0..1439, so negative minutes or values of 1440 and above
        // still give a valid TimeOnly, e.g. -30 becomes 1410 (23:30).
        minutes = ((minutes % 1440) + 1440) % 1440;
        return new TimeOnly(minutes / 60, minutes % 60);
    }
}
