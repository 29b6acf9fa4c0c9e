namespace SqlServerHealthMonitor.Services;

/// <summary>
/// PagerDuty channel settings, stored under the key "PagerDuty" by
/// <see cref="INotificationSettingsStore"/>.
/// </summary>
public class PagerDutySettings
{
    /// <summary>The public PagerDuty Events API v2 endpoint.</summary>
    public const string DefaultEventsUrl = "https://events.pagerduty.com/v2/enqueue";

    private string _eventsUrl = DefaultEventsUrl;

    /// <summary>Global switch for the channel. A missing settings row also counts as enabled.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Integration (routing) key of the PagerDuty service.</summary>
    public string RoutingKey { get; set; } = string.Empty;

    /// <summary>
    /// Events API v2 enqueue URL. Blank (an empty form field, or settings stored before this
    /// field existed) means <see cref="DefaultEventsUrl"/>.
    /// </summary>
    public string EventsUrl
    {
        get => _eventsUrl;
        set => _eventsUrl = string.IsNullOrWhiteSpace(value) ? DefaultEventsUrl : value.Trim();
    }
}
