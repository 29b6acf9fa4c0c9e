/*
 * Holds the shapes the dashboard works with. ServerDashboardSnapshot is the per-server reading the
 * in-memory cache keeps. DashboardSnapshotDto is built from that cache and carries status counts,
 * per-server cards and wait-heatmap rows. ServerHealthMatrixRow, RecentErrorRow and
 * MultiServerSummary are further views of the same servers. None of these classes has logic, so
 * every count, string and list holds only what its builder puts there.
 */
namespace SqlServerHealthMonitor.Models;

/// <summary>
/// The latest live reading of one server, kept in memory by the dashboard cache. Times are UTC.
/// </summary>
public class ServerDashboardSnapshot
{
    public string ServerId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    /// <summary>
    /// An enum here; the card and matrix row carry the status as a string instead.
    /// </summary>
    public ServerStatus Status { get; set; }
    public double CpuUsagePercent { get; set; }
    public long MemoryUsageMB { get; set; }
    public int ActiveConnections { get; set; }
    public int BlockedProcesses { get; set; }
    public DateTime CollectedAt { get; set; }
    /// <summary>
    /// The card and matrix row repeat IsStale and CollectionError, so a failed or outdated reading
    /// stays visible wherever the server is shown.
    /// </summary>
    public bool IsStale { get; set; }
    public string? CollectionError { get; set; }
    /// <summary>
    /// These lists start empty rather than null, so consumers can enumerate them without a null
    /// check.
    /// </summary>
    public List<WaitStatistic> WaitStats { get; set; } = new();
    public List<HealthReason> HealthReasons { get; set; } = new();
}

/// <summary>Why a server is not healthy; Severity is "critical" or "warning".</summary>
public record HealthReason(string Severity, string Text);

/// <summary>The dashboard's cards and wait heatmap, built from the cache.</summary>
public class DashboardSnapshotDto
{
    public DateTime GeneratedAt { get; set; }
    public int RefreshIntervalSeconds { get; set; }
    /// <summary>
    /// Stored counts, not derived from Servers; they stay zero unless the builder sets them.
    /// </summary>
    public int TotalServers { get; set; }
    public int OnlineServers { get; set; }
    public int WarningServers { get; set; }
    public int CriticalServers { get; set; }
    public int OfflineServers { get; set; }
    public List<ServerDashboardCardDto> Servers { get; set; } = new();
    public List<ServerWaitCategoryRowDto> WaitHeatmap { get; set; } = new();
}

public class ServerDashboardCardDto
{
    public string ServerId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public double CpuUsagePercent { get; set; }
    public long MemoryUsageMB { get; set; }
    public int ActiveConnections { get; set; }
    public int BlockedProcesses { get; set; }
    public DateTime CollectedAt { get; set; }
    /// <summary>
    /// Fixed when the DTO is built; it does not grow as the page sits open.
    /// </summary>
    public int SecondsSinceCollection { get; set; }
    public bool IsStale { get; set; }
    public string? CollectionError { get; set; }
    /// <summary>
    /// Nullable, so a card can have no dominant wait; DominantWaitTimeMs then stays 0.
    /// </summary>
    public string? DominantWaitType { get; set; }
    public string? DominantWaitCategory { get; set; }
    public double DominantWaitTimeMs { get; set; }
    public List<HealthReason> HealthReasons { get; set; } = new();
}

public class ServerWaitCategoryRowDto
{
    public string ServerId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    /// <summary>
    /// Keyed by category name. Each cell has its own wait time, share of the server total and
    /// TopWaitType, separate from the row's TopWaitType.
    /// </summary>
    public Dictionary<string, WaitCategoryCellDto> Categories { get; set; } = new();
    public string? TopWaitType { get; set; }
}

public class WaitCategoryCellDto
{
    public double WaitTimeMs { get; set; }
    public double PercentageOfServerTotal { get; set; }
    public string? TopWaitType { get; set; }
}

/// <summary>
/// One server's row of the health matrix. Severities are "ok", "warn", "crit" or "na" (no data).
/// </summary>
public class ServerHealthMatrixRow
{
    public string ServerId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool IsStale { get; set; }
    public string? CollectionError { get; set; }
    /// <summary>
    /// Nullable, unlike the snapshot's CollectedAt, so a row can stand for a server with no
    /// reading.
    /// </summary>
    public DateTime? CollectedAt { get; set; }
    public double CpuPercent { get; set; }
    public long MemoryUsageMB { get; set; }
    public int ActiveConnections { get; set; }
    public int BlockedProcesses { get; set; }
    public List<HealthReason> HealthReasons { get; set; } = new();
    public int Deadlocks24h { get; set; }
    /// <summary>
    /// Each area pairs a nullable value with a severity defaulting to "na", so an area left
    /// unfilled reads as no data rather than as healthy.
    /// </summary>
    public double? StorageWorstFreePercent { get; set; }
    public string? StorageWorstDb { get; set; }
    public string StorageSeverity { get; set; } = "na";
    public double? TempDbUsedPercent { get; set; }
    public string TempDbSeverity { get; set; } = "na";
    public double? IndexFragPercent { get; set; }
    public string IndexSeverity { get; set; } = "na";
}

/// <summary>One entry of the merged recent-errors list (alerts, deadlocks, blocking, collection).</summary>
public class RecentErrorRow
{
    public DateTime When { get; set; }
    public string ServerId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Detail { get; set; }
    /// <summary>
    /// Null when the entry has no page to link to.
    /// </summary>
    public string? DetailUrl { get; set; }
}

public class MultiServerSummary
{
    public int TotalServers { get; set; }
    public int OnlineServers { get; set; }
    public int WarningServers { get; set; }
    public int CriticalServers { get; set; }
    public int OfflineServers { get; set; }
    /// <summary>
    /// Alerts sit both here and per server in ServerHealth.ActiveAlerts; the two lists are filled
    /// separately.
    /// </summary>
    public List<AlertInstance> ActiveAlerts { get; set; } = new();
    public List<ServerHealth> ServerHealths { get; set; } = new();
    public DateTime LastUpdated { get; set; }
}

public class ServerHealth
{
    /// <summary>
    /// null! only silences the nullable warning. The property is null until it is assigned, so
    /// Server must be set before use.
    /// </summary>
    public SqlServerInstance Server { get; set; } = null!;
    /// <summary>
    /// Nullable, so readers must handle a server without metrics.
    /// </summary>
    public DatabaseHealthMetrics? CurrentMetrics { get; set; }
    public List<AlertInstance> ActiveAlerts { get; set; } = new();
    public int PerformanceScore { get; set; }
    public DateTime? LastHealthCheck { get; set; }
}
