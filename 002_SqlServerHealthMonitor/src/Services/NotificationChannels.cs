namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Channel names as they appear in <c>AlertRule.NotificationChannels</c>, in severity routing and
/// in the global switches (always lower case; comparisons ignore case).
/// </summary>
public static class NotificationChannels
{
    /// <summary>"No channel": a placeholder for an empty selection, never sent to.</summary>
    public const string None = "none";

    public const string Email = "email";
    public const string Teams = "teams";
    public const string PagerDuty = "pagerduty";

    /// <summary>Known channel without a sender yet; alerts routed to it are only logged.</summary>
    public const string Webhook = "webhook";

    /// <summary>Every channel name the resolver accepts; anything else is dropped.</summary>
    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Email, Teams, PagerDuty, Webhook };

    /// <summary>
    /// Channels with an on/off switch on the Notifications page. Only these can be suppressed by
    /// the global switch; the others have no switch to be off.
    /// </summary>
    public static readonly IReadOnlySet<string> GloballySwitchable =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Email, Teams, PagerDuty };
}
