namespace SqlServerHealthMonitor.Services;

/// <summary>
/// How outgoing notifications are written, stored under the key "_NotificationFormat" by
/// <see cref="INotificationSettingsStore"/>.
/// </summary>
public class NotificationFormatSettings
{
    /// <summary>
    /// Language of every notification ("de", "en"); empty means the system default, see
    /// <see cref="NotificationCulture.Resolve(string?)"/>.
    /// </summary>
    public string Culture { get; set; } = string.Empty;
}
