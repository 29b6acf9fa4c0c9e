using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// The pure routing decision, with no database, SMTP or Quartz dependency, so it can be
/// exercised directly by tests.
/// </summary>
public static class NotificationChannelResolver
{
    /// <param name="ruleChannels">The alert rule's channel list. Null means the rule has no list.</param>
    /// <param name="globallyEnabledChannels">Channels turned on in the notification settings. A channel with a switch (<see cref="NotificationChannels.GloballySwitchable"/>) that is not in here is never used, whatever the rule says.</param>
    public static ChannelDecision Resolve(
        string? ruleChannels,
        AlertSeverity severity,
        SeverityRoutingSettings routing,
        IReadOnlySet<string> globallyEnabledChannels)
    {
        HashSet<string> wanted;
        string source;

        // Only null falls back; an empty or blank string is treated as an explicit "send nowhere".
        if (ruleChannels == null)
        {
            // The rule has no channel list at all — severity routing decides.
            wanted = FromRouting(routing, severity);
            source = "severity-default";
        }
        else
        {
            // A non-null list that parses to nothing is labelled "rule-none", so a rule can switch
            // notifications off for its alerts.
            wanted = NotificationService.ParseChannels(ruleChannels);
            wanted.IntersectWith(NotificationChannels.All); // unknown names ("off", typos) are dropped, not reported
            source = wanted.Count > 0 ? "rule" : "rule-none";
        }

        var sending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var suppressed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Every wanted channel lands in exactly one of the two sets, so sending plus suppressed
        // equals what was asked for.
        foreach (var channel in wanted)
        {
            // Whether the match ignores case depends on the comparer of the set the caller passes
            // in.
            if (globallyEnabledChannels.Contains(channel) || !NotificationChannels.GloballySwitchable.Contains(channel))
                sending.Add(channel);
            else
                suppressed.Add(channel);
        }

        return new ChannelDecision
        {
            Channels = sending,
            Source = source,
            SuppressedByGlobalSwitch = suppressed
        };
    }

    /// <summary>
    /// The channels severity routing names for the given severity, trimmed and lower-cased.
    /// </summary>
    private static HashSet<string> FromRouting(SeverityRoutingSettings routing, AlertSeverity severity)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null routing yields an empty set, so the decision becomes "severity-default" with
        // nothing to send.
        if (routing == null) return set;

        foreach (var channel in routing.ForSeverity(severity))
        {
            // Entries are normalised to lower case so they compare equal to the channel constants
            // used elsewhere.
            if (!string.IsNullOrWhiteSpace(channel))
                set.Add(channel.Trim().ToLowerInvariant());
        }

        set.IntersectWith(NotificationChannels.All);
        return set;
    }
}
