namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Which channels an already-persisted alert should reach, and why.
/// </summary>
public sealed class ChannelDecision
{
    /// <summary>Channels that will be used. Empty means "this alert goes nowhere".</summary>
    public HashSet<string> Channels { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Where the list came from:
    ///   "rule"             — channel list on the rule itself
    ///   "severity-default" — rule has no channel list, fell back to severity routing
    ///   "rule-none"        — rule's channel list names no channel
    /// </summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>
    /// True only when at least one channel survived the global switches, not merely when the rule
    /// named some.
    /// </summary>
    public bool WillNotify => Channels.Count > 0;

    /// <summary>Channels the rule asked for but the global switch suppressed.</summary>
    public HashSet<string> SuppressedByGlobalSwitch { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both lists are sorted so the same decision always produces the same log text, whatever the
    /// set order.
    /// </summary>
    public string Explain()
    {
        var suppressed = SuppressedByGlobalSwitch.Count > 0
            ? ", suppressed by global switch=[" + string.Join(",", SuppressedByGlobalSwitch.OrderBy(c => c)) + "]"
            : string.Empty;

        return $"source={Source}, sending=[{string.Join(",", Channels.OrderBy(c => c))}]{suppressed}";
    }
}
