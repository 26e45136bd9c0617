using Microsoft.AspNetCore.Components;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public partial class DeviceCommandEditor : RuleNodeEditorBase<DeviceCommandConfig>
{
    [Inject] private RuleEditorLookups Lookups { get; set; } = null!;

    private List<Sensor> _outputs = [];
    private IReadOnlyList<Zone> _zones = [];
    private IReadOnlyList<Site> _sites = [];

    protected override async Task OnInitializedAsync()
    {
        // All three lookups start before any is awaited, so they run concurrently rather than one
        // after another.
        var sensorsTask = Lookups.SensorsAsync();
        var zonesTask = Lookups.ZonesAsync();
        var sitesTask = Lookups.SitesAsync();

        var sensors = await sensorsTask;
        // Only sensors whose type is an output are offered; the "One output" picker and the Output
        // property both search this filtered list.
        _outputs = sensors.Where(s => OutputCatalog.IsOutput(s.Type)).ToList();

        var zones = await zonesTask;
        _zones = zones.OrderBy(z => z.Name).ToList();
        _sites = await sitesTask;
    }

    /// <summary>The zone's name together with its site's, for the zone picker's entries.</summary>
    private string ZoneLabel(Zone z)
    {
        var zoneSite = _sites.FirstOrDefault(s => s.Id == z.SiteId);
        return zoneSite == null ? z.Name : $"{z.Name} — {zoneSite.Name}";
    }

    /// <summary>
    /// What is being operated: the chosen output type, or the type of the chosen output — undefined
    /// while nothing is chosen or the chosen output is gone (the editor says so).
    /// </summary>
    private ResolvedOutput? Output
    {
        get
        {
            switch (Node.Target)
            {
                case DeviceCommandTarget.Sensor:
                {
                    var output = _outputs.FirstOrDefault(s => s.Id == Node.SensorId);
                    return output == null ? null : OutputCatalog.Resolve(output.Type, output.OutputJson);
                }
                case DeviceCommandTarget.ZoneOutputs:
                    // With no kind chosen, a zone falls back to AnyOutput, so only commands
                    // without settings are offered.
                    return Node.OutputType == null ? AnyOutput : OutputCatalog.Resolve(Node.OutputType.Value, (OutputSpec?)null);
                default:
                    // ThisPlace has no default: without a kind there is no output, so no command,
                    // settings or issues are shown.
                    return Node.OutputType == null ? null : OutputCatalog.Resolve(Node.OutputType.Value, (OutputSpec?)null);
            }
        }
    }

    /// <summary>
    /// "Any output" generalised: every command that takes no settings, with generous ranges.
    /// Commands an individual output lacks are skipped by whoever runs the rule.
    /// </summary>
    private static readonly ResolvedOutput AnyOutput = new(
        SensorType.Switch, OutputCommands.All.Where(OutputCommands.IsPlain).ToList(), false,
        0, 100, 1, Array.Empty<string>(), 2000, 6500,
        new MqttOutputProfile(), null);

    /// <summary>
    /// Why this operation could not be saved, or nothing. Vacuous while no output is chosen or
    /// the chosen one is gone: the editor says that separately.
    /// </summary>
    private IEnumerable<string> Issues =>
        Output is { } output && output.Validate(Node.Command, Node.Args) is { Ok: false } check
            ? new[] { check.Error! }
            : Array.Empty<string>();

    /// <summary>The kind of output. Empty means every output that supports the command. Typed rules
    /// must choose one — there is no place for an event to speak of.</summary>
    private string OutputType
    {
        get => Str(Node.OutputType) ?? "";
        // An empty selection parses to null, which is "every output" in a zone and "not chosen
        // yet" at the event's place.
        set => Node.OutputType = ParseEnum<SensorType>(value);
    }

    /// <summary>The one argument a plain command has: mode, speed or option.</summary>
    private string OptionValue
    {
        get => Node.Command switch
        {
            "set_mode" => Node.Args.Mode,
            "set_speed" => Node.Args.Speed,
            _ => Node.Args.Option,
        };
        set
        {
            // The "Choose…" entry posts an empty string; it is stored as null so the argument
            // counts as unset.
            var chosen = string.IsNullOrEmpty(value) ? null : value;
            if (Node.Command == "set_mode") Node.Args.Mode = chosen;
            else if (Node.Command == "set_speed") Node.Args.Speed = chosen;
            else Node.Args.Option = chosen;
        }
    }

    /// <summary>
    /// The revert time, shown and typed in minutes, stored in seconds. Empty is "stay put
    /// forever" (null). Commands that may not revert show nothing here.
    /// </summary>
    private string RevertMinutes
    {
        get => Node.RevertAfterSeconds is { } seconds
            ? (seconds / 60.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
            : "";
        // Zero, negative or unparsable input clears the revert. For example, 0.5 minutes is stored
        // as 30 seconds and 1.25 as 75.
        set => Node.RevertAfterSeconds =
            double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var minutes) && minutes > 0
                ? (int)Math.Round(minutes * 60)
                : null;
    }

    private Task SetTarget(DeviceCommandTarget target)
    {
        Node.Target = target;
        return EnsureCommand();
    }

    private Task SetZone(int? id)
    {
        Node.ZoneId = id;
        return Changed();
    }

    private Task SetSensor(int? id)
    {
        Node.SensorId = id;
        return EnsureCommand();
    }

    private Task TypeChanged() => EnsureCommand();

    /// <summary>Another command on the same output brings its own arguments; a revert only on
    /// commands that may have one.</summary>
    private Task CommandChanged()
    {
        // Arguments of the previous command would otherwise be kept alongside the new one's, for
        // example a level on a colour command.
        Node.Args = new CommandArgs();
        // A revert stored for a command that cannot revert would stay hidden, since the field is
        // not shown, yet still be saved.
        if (!ResolvedOutput.CanRevert(Node.Command)) Node.RevertAfterSeconds = null;
        return Changed();
    }

    /// <summary>
    /// Keeps the chosen command valid for the chosen output: an output that does not support the
    /// one configured gets the first it supports, and arguments left over from the old command
    /// are dropped.
    /// </summary>
    private Task EnsureCommand()
    {
        // An output with no commands leaves the configured command as it is rather than indexing
        // an empty list.
        if (Output is { } output && !output.Supports(Node.Command) && output.Commands.Count > 0)
        {
            // Only an unsupported command is replaced; a supported one keeps its arguments across
            // a change of target.
            Node.Command = output.Commands[0];
            Node.Args = new CommandArgs();
        }

        return Changed();
    }

    /// <summary>Applies a change to the command's arguments and reports it.</summary>
    private Task Set(Action apply)
    {
        apply();
        return Changed();
    }
}
