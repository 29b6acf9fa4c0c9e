namespace SqlServerHealthMonitor.Services;

/// <summary>Settings section "BackupMonitoring": the backup check of the infrastructure snapshot.</summary>
public class BackupMonitoringSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>Comma-separated database names that are not checked.</summary>
    public string? ExcludedDatabases { get; set; }

    public int FullMaxAgeHours { get; set; } = 168;

    /// <summary>0 or less turns the differential check off.</summary>
    public int DiffMaxAgeHours { get; set; } = 24;

    public int LogMaxAgeMinutes { get; set; } = 90;

    public int NewDatabaseGraceHours { get; set; } = 24;

    public int LookbackDays { get; set; } = 90;

    /// <summary>Lowest level that raises the server's backup alert: "Warning" or "Critical".</summary>
    public string AlertLevel { get; set; } = "Critical";

    public int AlertCooldownMinutes { get; set; } = 60;

    public BackupRpoThresholds ToThresholds() => new()
    {
        FullMaxAgeHours = FullMaxAgeHours,
        DiffMaxAgeHours = DiffMaxAgeHours,
        LogMaxAgeMinutes = LogMaxAgeMinutes,
        NewDatabaseGraceHours = NewDatabaseGraceHours,
        LookbackDays = LookbackDays
    };
}
