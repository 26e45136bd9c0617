using System.Text.Json;
using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// Keeps rule action secrets (webhook URLs and headers) out of logs, audit records and the rule
/// editor page. Headers and URLs typically carry API keys and signing secrets, so every surface that
/// is not the stored rule body masks them.
/// </summary>
public static class RuleSecrets
{
    /// <summary>
    /// The mask text doubles as a marker: IsRedacted treats a header value or URL equal to it as
    /// redacted, so a real secret that equals this text would be read as masked.
    /// </summary>
    public const string Mask = "••••••";
    /// <summary>
    /// IsRedacted also treats any URL ending in this suffix as masked, so changing it changes which
    /// stored URLs count as redacted.
    /// </summary>
    public const string UrlRest = "/…";

    /// <summary>
    /// Masks a webhook URL for log and audit lines: scheme, host and port stay readable so an operator
    /// can tell which integration fired, while the path and query (where such URLs carry their tokens)
    /// become “/…”.
    /// </summary>
    public static string MaskUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return "";
        }

        // A string that does not parse as an absolute URL, or parses without a host, is masked
        // whole, since no part of it is known to be harmless.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri.Host.Length == 0)
        {
            return Mask;
        }

        var stem = uri.IsDefaultPort ? uri.Scheme + "://" + uri.Host : $"{uri.Scheme}://{uri.Host}:{uri.Port}";
        // User info counts as tail as well, so credentials placed before the host are hidden
        // behind the suffix too.
        var hasTail = uri.AbsolutePath.Length > 1 || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0;
        return hasTail ? stem + UrlRest : stem;
    }

    /// <summary>
    /// Masks the secrets of a rule’s stored actions (webhook URLs and header values) for a viewer that may
    /// read the rule but is not allowed to open it for editing. The original values never leave the
    /// server in that case: the mask text came out of the API before, and a save from that page must not
    /// write it back over the real secret. Malformed stored actions are not the viewer’s to see or fix,
    /// so they are dropped rather than guessed at.
    /// </summary>
    public static void RedactForViewer(Rule rule)
    {
        try
        {
            // Then and Else are handled in separate try blocks, so a malformed list on one side
            // does not wipe out the other side.
            rule.SetThenActions(Redact(rule.GetThenActions()));
        }
        catch (JsonException)
        {
            rule.ThenActionsJson = "[]";
        }

        try
        {
            // A missing Else list stays null rather than becoming an empty list.
            rule.SetElseActions(rule.GetElseActions() is { } actions ? Redact(actions) : null);
        }
        catch (JsonException)
        {
            rule.ElseActionsJson = null;
        }
    }

    /// <summary>
    /// Whether a rule carries masked secrets: it can only have got them from the viewer-safe API, so
    /// saving it from an edit form has to strip them rather than store the mask as the real value.
    /// </summary>
    public static bool IsRedacted(Rule rule)
    {
        try
        {
            // Only webhook and zone actions can carry the mask; any other action type never makes
            // a rule count as redacted.
            return rule.GetThenActions().Concat(rule.GetElseActions() ?? []).Any(a =>
            {
                switch (a.ActionType)
                {
                    case ActionType.WebhookCall:
                    {
                        var config = a.GetConfig<WebhookActionConfig>();
                        return config.Headers.Values.Any(v => v == Mask) || IsMaskedUrl(config.Url);
                    }
                    case ActionType.ArmZone:
                    case ActionType.DisarmZone:
                    {
                        // Zone integrations are URLs that hold tokens and API keys, so they are masked
                        // the same way webhook URLs are: a saved rule can only carry the mask through
                        // the viewer-safe API.
                        return IsMaskedUrl(a.GetConfig<ZoneControlConfig>().Url);
                    }
                    default:
                        return false;
                }
            });
        }
        catch (JsonException)
        {
            // Actions that cannot be read as JSON carry no mask that could be detected, so the
            // rule is treated as not redacted.
            return false;
        }
    }

    private static bool IsMaskedUrl(string? url) =>
        url is not null && (url == Mask || url.EndsWith(UrlRest, StringComparison.Ordinal));

    private static List<RuleActionItem> Redact(List<RuleActionItem> actions)
    {
        foreach (var action in actions)
        {
            switch (action.ActionType)
            {
                case ActionType.WebhookCall:
                    var config = action.GetConfig<WebhookActionConfig>();
                    config.Url = MaskUrl(config.Url);
                    // Header names stay readable and every value is replaced, which keeps the
                    // count and names of headers visible to the viewer.
                    config.Headers = config.Headers.ToDictionary(h => h.Key, _ => Mask);
                    action.SetConfig(config);
                    break;
                case ActionType.ArmZone:
                case ActionType.DisarmZone:
                    var zoneConfig = action.GetConfig<ZoneControlConfig>();
                    // An empty zone URL is left as it is rather than masked, so ValidateAction
                    // still reports it as missing.
                    zoneConfig.Url = string.IsNullOrWhiteSpace(zoneConfig.Url) ? zoneConfig.Url : MaskUrl(zoneConfig.Url);
                    action.SetConfig(zoneConfig);
                    break;
            }
        }

        return actions;
    }
}
