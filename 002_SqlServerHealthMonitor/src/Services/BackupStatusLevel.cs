namespace SqlServerHealthMonitor.Services;

/// <summary>
/// The single decision of a backup-status probe: ok / warning / critical / not applicable.
/// </summary>
public enum BackupStatusLevel
{
    /// <summary>
    /// Ok is 0, so an unset level reads as Ok.
    /// </summary>
    Ok,
    Warning,
    Critical,
    NotApplicable
}
