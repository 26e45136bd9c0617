using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services.Devices;

/// <summary>
/// Who asked for a command — carried on it, so the timeline and the audit log
/// know whether the dashboard, a rule, or our own revert put it there.
/// A command is never sent anonymously: every one has someone answerable for it.
/// </summary>
public sealed record CommandActor(
    DeviceCommandSource Source,
    int TenantId,
    string? UserId = null,
    string? UserName = null,
    int? RuleId = null,
    string? RuleName = null,
    int? RevertOfId = null)
{
    /// <summary>
    /// Only the user's id and name are set; the rule and revert fields stay null.
    /// </summary>
    public static CommandActor User(int tenantId, string userId, string userName)
        => new(DeviceCommandSource.User, tenantId, UserId: userId, UserName: userName);

    /// <summary>
    /// Both rule fields may be null, in which case Describe prints "?" for the rule.
    /// </summary>
    public static CommandActor Rule(int tenantId, int? ruleId, string? ruleName)
        => new(DeviceCommandSource.Rule, tenantId, RuleId: ruleId, RuleName: ruleName);

    /// <summary>
    /// The revert names the command it undoes by id, and no user or rule.
    /// </summary>
    public static CommandActor Revert(int tenantId, int revertOfId)
        => new(DeviceCommandSource.Revert, tenantId, RevertOfId: revertOfId);

    /// <summary>Who this is, in plain language, for wherever a person reads it.</summary>
    public string Describe() => Source switch
    {
        DeviceCommandSource.User => UserName ?? "a user",
        DeviceCommandSource.Rule => "rule “" + (RuleName ?? RuleId?.ToString(CultureInfo.InvariantCulture) ?? "?") + "”",
        _ => "automatic revert",
    };
}

/// <summary>The outcome of queueing a command for a device.</summary>
public sealed record CommandOutcome(
    bool Accepted, int? CommandId, Guid? CorrelationId, string? Error)
{
    /// <summary>
    /// No correlation id is given, since a refused command is never sent; a command id is passed
    /// only when a row already exists.
    /// </summary>
    public static CommandOutcome Refused(string error, int? commandId = null)
        => new(false, commandId, null, error);
}
