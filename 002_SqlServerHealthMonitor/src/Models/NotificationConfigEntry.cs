namespace SqlServerHealthMonitor.Models;

/// <summary>
/// The settings of one notification channel ("Email", "Teams", "PagerDuty", "_SeverityRouting",
/// …) as one encrypted JSON blob. One row per channel.
/// </summary>
public class NotificationConfigEntry
{
    public int Id { get; set; }

    public string Channel { get; set; } = string.Empty;

    /// <summary>The settings JSON, protected by <c>INotificationSecretProtector</c>.</summary>
    public string EncryptedJson { get; set; } = string.Empty;

    public DateTime UpdatedAt { get; set; }

    public string UpdatedBy { get; set; } = string.Empty;
}
