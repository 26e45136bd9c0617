namespace Cyrerix.Services.Arming;

/// <summary>
/// Who operates an arming surface: a person at a button, a rule at a condition, or the
/// system — one type, so that every path handles them the same way.
/// </summary>
public sealed record ArmActor(
    ArmActorKind Kind,
    int TenantId,
    string? UserId = null,
    string? UserName = null,
    int? RuleId = null,
    string? RuleName = null)
{
    public static ArmActor User(int tenantId, string userId, string userName) =>
        new(ArmActorKind.User, tenantId, userId, UserName: userName);

    /// <summary>
    /// The rule id and name may both be null; the text form then shows "?".
    /// </summary>
    public static ArmActor Rule(int tenantId, int? ruleId, string? ruleName) =>
        new(ArmActorKind.Rule, tenantId, RuleId: ruleId, RuleName: ruleName);

    /// <summary>
    /// Carries only the tenant; all user and rule fields stay null.
    /// </summary>
    public static ArmActor System(int tenantId) => new(ArmActorKind.System, tenantId);

    /// <summary>How the actor appears in text: the user's name, or "rule “name”" (the
    /// rule's id when it has no name).</summary>
    public string Describe() => Kind switch
    {
        ArmActorKind.User => UserName ?? "a user",
        ArmActorKind.Rule => $"rule “{RuleName ?? (RuleId?.ToString(global::System.Globalization.CultureInfo.InvariantCulture) ?? "?")}”",
        _ => "the system",
    };
}

/// <summary>A sensor that arming touched: the identifier and the name for the message the
/// personnel will hear or read.</summary>
public sealed record ArmingSensorRef(int Id, string Name);

/// <summary>
/// The uniform result of every attempt to set the guard mode — arming, disarming, partial
/// arming. <see cref="Message"/> is the text shown to the operator.
/// <see cref="OpenSensors"/>, <see cref="NotReporting"/> and <see cref="Bypassed"/> list
/// the sensors that affected this attempt.
/// </summary>
public sealed record ArmingResult(
    ArmOutcome Outcome,
    string Message,
    IReadOnlyList<ArmingSensorRef> OpenSensors,
    IReadOnlyList<ArmingSensorRef> NotReporting,
    IReadOnlyList<ArmingSensorRef> Bypassed)
{
    /// <summary>
    /// Disarmed counts as success, so callers check this rather than comparing with Succeeded
    /// alone.
    /// </summary>
    public bool Succeeded => Outcome is ArmOutcome.Armed
        or ArmOutcome.AlreadyArmed or ArmOutcome.Disarmed or ArmOutcome.AlreadyDisarmed;

    /// <summary>
    /// All three sensor lists are empty here, never null, so callers can enumerate them without a
    /// check.
    /// </summary>
    internal static ArmingResult Of(ArmOutcome outcome, string message) =>
        new(outcome, message, [], [], []);
}
