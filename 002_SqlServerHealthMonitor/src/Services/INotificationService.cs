using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Outbound operator notifications for alerts and server status changes.
/// </summary>
public interface INotificationService
{
    Task SendAlertNotificationAsync(AlertInstance alert, AlertRule rule);
    Task SendAlertResolvedNotificationAsync(AlertInstance alert, AlertRule rule);
    /// <summary>
    /// Both statuses are needed, so callers must read the previous status before overwriting it.
    /// </summary>
    Task SendServerStatusChangeNotificationAsync(string serverId, ServerStatus oldStatus, ServerStatus newStatus);
}
