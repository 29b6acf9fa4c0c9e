using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Which channels an alert goes to when its rule has no channel list of its own, per severity.
/// Stored under the key "_SeverityRouting" by <see cref="INotificationSettingsStore"/>; a new
/// instance carries the defaults used until an admin saves routing on the Notifications page.
/// </summary>
public class SeverityRoutingSettings
{
    public List<string> Critical { get; set; } = new() { NotificationChannels.Email, NotificationChannels.Teams };
    public List<string> High { get; set; } = new() { NotificationChannels.Email, NotificationChannels.Teams };
    public List<string> Warning { get; set; } = new() { NotificationChannels.Email };
    public List<string> Medium { get; set; } = new() { NotificationChannels.Email };

    /// <summary>Low-severity alerts notify nobody by default; they show on the dashboard only.</summary>
    public List<string> Low { get; set; } = new();

    /// <summary>
    /// The channel list for <paramref name="severity"/>, matched by name: Warning (4) sorts
    /// above Critical (3) numerically, so no range comparison is used. A null list (e.g. stored
    /// JSON with <c>null</c>) or an unknown value gives an empty list.
    /// </summary>
    public IReadOnlyList<string> ForSeverity(AlertSeverity severity) => (severity switch
    {
        AlertSeverity.Critical => Critical,
        AlertSeverity.High => High,
        AlertSeverity.Warning => Warning,
        AlertSeverity.Medium => Medium,
        AlertSeverity.Low => Low,
        _ => null,
    }) ?? new List<string>();
}
