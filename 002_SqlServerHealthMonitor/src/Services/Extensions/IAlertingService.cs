using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services.Extensions;

/// <summary>
/// Alerts are fired, acknowledged and resolved here; acknowledging is separate from resolving.
/// </summary>
public interface IAlertingService
{
    Task<List<AlertInstance>> GetActiveAlertsAsync();
    Task<List<AlertInstance>> GetAlertsForServerAsync(string serverId);
    /// <summary>
    /// Metric-path evaluation; the infrastructure path below runs as a separate call.
    /// </summary>
    Task ProcessHealthMetricsAsync(string serverId, DatabaseHealthMetrics metrics);
    /// <summary>
    /// Records who acknowledged the alert; resolving is a separate call.
    /// </summary>
    Task AcknowledgeAlertAsync(int alertId, string acknowledgedBy);
    Task ResolveAlertAsync(int alertId);
    Task<List<AlertRule>> GetAlertRulesAsync();
    /// <summary>
    /// Retention is given in days, like the other cleanup methods.
    /// </summary>
    Task CleanupOldAlertsAsync(int retentionDays);

    /// <summary>
    /// Resolves orphaned alerts and returns how many were resolved.
    /// </summary>
    Task<int> ResolveOrphanedAlertsAsync();

    /// <summary>
    /// Infrastructure-path counterpart to <see cref="ProcessHealthMetricsAsync"/>: evaluates
    /// the latest infrastructure sample for this server and fires or clears alerts accordingly.
    /// </summary>
    Task ProcessInfrastructureMetricsAsync(string serverId);

    /// <summary>
    /// Fires a server-unreachable alert for a server.
    /// </summary>
    Task FireServerUnreachableAsync(string serverId, string reason);

    /// <summary>
    /// Fires an error-log alert for a server, within the given cooldown window.
    /// </summary>
    Task FireErrorLogAlertAsync(string serverId, ErrorLogLevel level, int occurrences, string sampleMessage, DateTime loggedAt, int cooldownMinutes);

    /// <summary>
    /// Fires a backup-status alert for a server, within <paramref name="cooldownMinutes"/>.
    /// </summary>
    Task FireBackupAlertAsync(string serverId, BackupStatusLevel level, int databaseCount, string summary, int cooldownMinutes);

    /// <summary>
    /// Resolves an active backup-status alert once the backup picture no longer warrants one.
    /// </summary>
    Task ClearBackupAlertAsync(string serverId);

    /// <summary>
    /// Fires or refreshes a login-anomaly alert for <paramref name="loginName"/> on
    /// <paramref name="serverId"/>, with the supporting <paramref name="summary"/>,
    /// within <paramref name="cooldownMinutes"/>.
    /// </summary>
    Task FireLoginAnomalyAlertAsync(string serverId, string loginName, string summary, int findingCount, int cooldownMinutes);

    /// <summary>
    /// Resolves an active server-unreachable alert for this server.
    /// </summary>
    Task ClearServerUnreachableAsync(string serverId);
}
