/*
 * Validates and normalises command arguments for one resolved output, predicts the state report a
 * command should produce, and works out an undo command from the last observed value. Validate
 * works on a clone, clamping, rounding or canonicalising each field for the command given, and
 * Expect and Inverse are fed the normalised arguments. Speed, mode and select choices are reported
 * as their index in Options: IndexOf maps a name to a number for Expect, and OptionAt maps a
 * previous number back to a name for Inverse. Step, Min and Max drive rounding for setpoints and
 * values and the tolerance on their expected report.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Cyrerix.Models;

/// <summary>
/// One output resolved from a concrete device: its type and MQTT/HTTP profiles, its range, colour
/// temperature limits and options, and the commands this device can take.
/// Validate/expect/inverse are all pure functions of this record.
/// </summary>
public sealed record ResolvedOutput(
    SensorType Type,
    IReadOnlyList<string> Commands,
    bool Sensitive,
    double Min,
    double Max,
    double Step,
    IReadOnlyList<string> Options,
    int MinKelvin,
    int MaxKelvin,
    MqttOutputProfile Mqtt,
    HttpOutputProfile? Http = null)
{
    /// <summary>
    /// Only a hash followed by exactly six hex digits matches, so three-digit or alpha forms are
    /// rejected; Validate lowercases whatever passes.
    /// </summary>
    private static readonly Regex HexColor = new("^#[0-9a-fA-F]{6}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Command names match ordinally and case-sensitively, unlike option names, which Validate and
    /// IndexOf match ignoring case.
    /// </summary>
    public bool Supports(string command) => Commands.Contains(command, StringComparer.Ordinal);

    /// <summary>Validate and normalise an invocation's arguments for this output. `.Error` is user-facing.</summary>
    public CommandValidation Validate(string command, CommandArgs? args)
    {
        // An unsupported command is rejected before any argument is read.
        if (!Supports(command)) return CommandValidation.Fail($"{SensorMeta.GetName(Type)} does not support “{OutputCommands.Label(command)}”.");
        // Normalising the clone leaves the caller's arguments untouched; null arguments become an
        // empty set, so Pulse and Warn still validate using their defaults.
        var a = args?.Clone() ?? new CommandArgs();

        switch (command)
        {
            case OutputCommands.SetLevel:
            {
                if (a.Level is not double l || double.IsNaN(l)) return CommandValidation.Fail("A level (0–100 %) is required.");
                // Levels are clamped rather than rejected and kept to one decimal, so 123 becomes
                // 100 and 42.36 becomes 42.4.
                a.Level = Math.Round(Math.Clamp(l, 0, 100), 1);
                break;
            }
            case OutputCommands.SetColorTemp:
            {
                if (a.Kelvin is not int k) return CommandValidation.Fail("A colour temperature in kelvin is required.");
                // Unlike levels, colour temperatures are rejected outside the inclusive
                // MinKelvin–MaxKelvin bounds instead of being clamped.
                if (k < MinKelvin || k > MaxKelvin) return CommandValidation.Fail($"Colour temperature must be {MinKelvin}–{MaxKelvin} K.");
                break;
            }
            case OutputCommands.SetColor:
                if (a.Color is null || !HexColor.IsMatch(a.Color)) return CommandValidation.Fail("A colour like #ff8800 is required.");
                a.Color = a.Color.ToLowerInvariant();
                break;
            case OutputCommands.SetPosition:
            {
                if (a.Position is not double p || double.IsNaN(p)) return CommandValidation.Fail("A position (0–100 %) is required.");
                // Clamped to 0–100 and rounded to a whole number, so 120 becomes 100 and 47.6
                // becomes 48.
                a.Position = Math.Round(Math.Clamp(p, 0, 100)); // whole percent
                break;
            }
            case OutputCommands.SetSetpoint:
            {
                if (a.Setpoint is not double s || double.IsNaN(s)) return CommandValidation.Fail("A setpoint in °C is required.");
                // The bounds are checked on the raw input, and only then is the value snapped to
                // Step.
                if (s < Min || s > Max) return CommandValidation.Fail($"The setpoint must be {Fmt(Min)}–{Fmt(Max)} °C.");
                a.Setpoint = RoundToStep(s);
                break;
            }
            case OutputCommands.SetSpeed or OutputCommands.SetMode or OutputCommands.Select:
            {
                // One branch serves three commands; this picks the field each one uses, with
                // Select reading Option.
                var raw = command switch { OutputCommands.SetSpeed => a.Speed, OutputCommands.SetMode => a.Mode, _ => a.Option };
                // Matching trims the input and ignores case, and the stored value becomes the
                // spelling from Options, so " HIGH " turns into "high" when Options holds "high";
                // a null input or an empty Options list always fails.
                var chosen = Options.FirstOrDefault(o => string.Equals(o, raw?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (chosen is null) return CommandValidation.Fail("Choose one of: " + string.Join(", ", Options) + ".");
                if (command == OutputCommands.SetMode) a.Mode = chosen; else if (command == OutputCommands.SetSpeed) a.Speed = chosen; else a.Option = chosen;
                break;
            }
            case OutputCommands.SetValue:
            {
                if (a.Value is not double v || double.IsNaN(v)) return CommandValidation.Fail("A value is required.");
                if (v < Min || v > Max) return CommandValidation.Fail($"The value must be {Fmt(Min)}–{Fmt(Max)}.");
                a.Value = RoundToStep(v);
                break;
            }
            case OutputCommands.Pulse:
                // A missing duration defaults to 1000 ms, and any value is clamped to 200–30000,
                // so 50 becomes 200.
                a.DurationMs = Math.Clamp(a.DurationMs ?? 1000, 200, 30000);
                break;
            case OutputCommands.Warn:
                // An unknown or missing mode falls back to the first warning mode instead of
                // failing.
                a.Mode = OutputCatalog.WarningModes.FirstOrDefault(m => string.Equals(m, a.Mode?.Trim(), StringComparison.OrdinalIgnoreCase))
                         ?? OutputCatalog.WarningModes[0];
                // The duration defaults to 30 s and is clamped to 1–600; Strobe is set to true
                // only when the caller left it unset.
                a.DurationSeconds = Math.Clamp(a.DurationSeconds ?? 30, 1, 600);
                a.Strobe ??= true;
                break;
        }

        // This runs after every command's case, so a transition on any command is rounded to 0.1 s
        // and clamped to 0–60, e.g. 75.04 becomes 60.
        if (a.TransitionSeconds is double fade)
            a.TransitionSeconds = Math.Clamp(Math.Round(fade, 1), 0, 60);

        // A null error marks success, and the normalised clone is returned.
        return new CommandValidation(a, null);
    }

    /// <summary>What the echo this command causes should carry. Null for commands that leave the state alone.</summary>
    public StateExpectation? Expect(string command, CommandArgs args) => command switch
    {
        OutputCommands.Pulse or OutputCommands.Squawk => null,
        OutputCommands.On => Type is SensorType.Light or SensorType.Dimmer ? new(null, true) : new(1),
        OutputCommands.Off => new(0),
        OutputCommands.Lock => new(1),
        OutputCommands.Unlock => new(0),
        OutputCommands.Open => new(Type == SensorType.Cover ? 100 : 1, false, Type == SensorType.Cover ? 2 : null),
        OutputCommands.Close => new(0, false, Type == SensorType.Cover ? 2 : null),
        OutputCommands.Warn => new(1),
        OutputCommands.Stop when Type == SensorType.Siren => new(0),
        OutputCommands.SetLevel => args.Level is double l ? new(l, Tolerance: 1.5) : StateExpectation.AnyReport,
        OutputCommands.SetPosition => args.Position is double p ? new(p, Tolerance: 2) : StateExpectation.AnyReport,
        OutputCommands.SetSpeed => IndexOf(args.Speed) is int i ? new(i) : StateExpectation.AnyReport,
        OutputCommands.Select => IndexOf(args.Option) is int i ? new(i) : StateExpectation.AnyReport,
        OutputCommands.SetValue => args.Value is double v ? new(v, Tolerance: Step / 2) : StateExpectation.AnyReport,
        _ => StateExpectation.AnyReport, // stop/colour/… may not echo
    };

    /// <summary>How to undo this invocation: the command whose prev_* is the last value we saw. Null if it can't be reverted blindly.</summary>
    public (string Command, CommandArgs Args)? Inverse(string command, CommandArgs args, double? previous)
    {
        // Shared by every inverse command that takes no arguments.
        var empty = new CommandArgs();
        switch (command)
        {
            // lights: restore the level they had rather than snapping back to 100 %
            case OutputCommands.On or OutputCommands.Off or OutputCommands.Toggle:
                // A light or dimmer with a positive previous level gets that level back, e.g.
                // undoing On after a reading of 40 gives SetLevel 40; a previous 0 or null falls
                // through.
                if (Type is SensorType.Light or SensorType.Dimmer && previous is > 0 && Supports(OutputCommands.SetLevel))
                    return (OutputCommands.SetLevel, new CommandArgs { Level = previous });
                // With no previous reading, the opposite of the command is assumed, so undoing Off
                // gives On, and undoing On or Toggle gives Off.
                return Bool(OutputCommands.On, OutputCommands.Off, previous is null ? command == OutputCommands.Off : previous > 0);
            case OutputCommands.SetLevel:
                // A previous level of 0 or null means the light was off, so the undo is Off, or
                // nothing when Off is unsupported.
                if (previous is > 0) return (OutputCommands.SetLevel, new CommandArgs { Level = previous });
                return Supports(OutputCommands.Off) ? (OutputCommands.Off, empty) : null;
            case OutputCommands.Lock or OutputCommands.Unlock:
                // Only a previous reading of exactly 1 counts as locked, and any other number
                // produces Unlock.
                return Bool(OutputCommands.Lock, OutputCommands.Unlock, previous is null ? command == OutputCommands.Unlock : previous == 1);
            case OutputCommands.Open or OutputCommands.Close:
                // A cover with a known previous position returns to exactly that position,
                // including 0, rather than fully opening or closing.
                if (Type == SensorType.Cover && previous is double pos && Supports(OutputCommands.SetPosition))
                    return (OutputCommands.SetPosition, new CommandArgs { Position = pos });
                return Bool(OutputCommands.Open, OutputCommands.Close, previous is null ? command == OutputCommands.Close : previous > 0);
            case OutputCommands.SetPosition:
                // Without a previous position there is no safe target, so the command is not
                // revertible.
                return previous is double pp ? (OutputCommands.SetPosition, new CommandArgs { Position = pp }) : null;
            case OutputCommands.Warn:
                // A warning is undone by Stop regardless of the previous value.
                return Supports(OutputCommands.Stop) ? (OutputCommands.Stop, empty) : null;
            case OutputCommands.SetSpeed:
                // The previous reading is treated as an option index; a non-integer or
                // out-of-range value gives null.
                return previous is double ps && OptionAt(ps) is string os ? (OutputCommands.SetSpeed, new CommandArgs { Speed = os }) : null;
            case OutputCommands.Select:
                return previous is double pi && OptionAt(pi) is string o ? (OutputCommands.Select, new CommandArgs { Option = o }) : null;
            case OutputCommands.SetValue:
                return previous is double pv ? (OutputCommands.SetValue, new CommandArgs { Value = pv }) : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Lists the commands that Inverse has a case for; Inverse can still return null when the
    /// previous reading or the needed command support is missing.
    /// </summary>
    public static bool CanRevert(string command) => command is OutputCommands.On or OutputCommands.Off or OutputCommands.Toggle
        or OutputCommands.Unlock or OutputCommands.Lock or OutputCommands.Open or OutputCommands.Close or OutputCommands.Warn
        or OutputCommands.SetLevel or OutputCommands.SetPosition or OutputCommands.SetSpeed or OutputCommands.Select or OutputCommands.SetValue;

    /// <summary>
    /// Returns the first entry that matches ignoring case, or null when none does; Expect uses it
    /// to turn a chosen speed or option into a numeric expected state.
    /// </summary>
    public int? IndexOf(string? option)
    {
        if (option is null) return null;
        for (var i = 0; i < Options.Count; i++)
            if (string.Equals(Options[i], option, StringComparison.OrdinalIgnoreCase)) return i;
        return null;
    }

    /// <summary>
    /// Accepts readings within 0.001 of a whole number, so 1.0004 maps to Options[1], while 1.5, -1
    /// or Options.Count give null.
    /// </summary>
    public string? OptionAt(double index) =>
        index >= 0 && index < Options.Count && Math.Abs(index - Math.Round(index)) < 0.001 ? Options[(int)Math.Round(index)] : null;

    /// <summary>
    /// Returns the chosen command only if the output supports it, with no fallback to the other
    /// command.
    /// </summary>
    private (string, CommandArgs)? Bool(string positive, string negative, bool wasPositive) =>
        Supports(wasPositive ? positive : negative) ? (wasPositive ? positive : negative, new CommandArgs()) : null;

    /// <summary>
    /// Snaps to the nearest multiple of Step, then rounds to three decimals to drop floating-point
    /// noise: with Step 0.5, 21.3 becomes 21.5; a Step of zero or less leaves the value unchanged.
    /// </summary>
    private double RoundToStep(double v) => Step > 0 ? Math.Round(Math.Round(v / Step) * Step, 3) : v;

    /// <summary>
    /// Up to two decimals in invariant culture for error messages, so 5 prints as "5" and 7.25 as
    /// "7.25".
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
