namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Microsoft Teams channel settings, stored under the key "Teams" by
/// <see cref="INotificationSettingsStore"/>.
/// </summary>
public class TeamsSettings
{
    /// <summary>Global switch for the channel. A missing settings row also counts as enabled.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Incoming-webhook URL the MessageCard is posted to. It is a secret: whoever has it
    /// can post to the channel.</summary>
    public string WebhookUrl { get; set; } = string.Empty;
}
