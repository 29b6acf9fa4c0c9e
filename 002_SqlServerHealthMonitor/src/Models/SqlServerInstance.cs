namespace SqlServerHealthMonitor.Models;

/// <summary>
/// A monitored SQL Server instance. <see cref="Id"/> is an application-generated GUID string.
/// </summary>
public class SqlServerInstance
{
    /// <summary>A new GUID string unless the creator sets one.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string ConnectionString { get; set; } = string.Empty;

    public EnvironmentType Environment { get; set; }

    /// <summary>Comma-separated tags.</summary>
    public string Tags { get; set; } = string.Empty;

    public bool IsEnabled { get; set; } = true;

    public ServerStatus Status { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>UTC time of the last health check.</summary>
    public DateTime LastCheck { get; set; }

    /// <summary><c>SERVERPROPERTY('EngineEdition')</c>; null until detected.</summary>
    public int? ServerEdition { get; set; }

    /// <summary>Daily index-scan time (UTC); when set, the scan runs once a day at this time.</summary>
    public TimeSpan? IndexScanScheduledTime { get; set; }

    /// <summary>Index-scan interval override; null uses the global setting.</summary>
    public int? IndexScanIntervalMinutes { get; set; }
}
