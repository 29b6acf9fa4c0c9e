using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Harvests recent SQL Server error log rows into the <c>ErrorLogEvent</c> table and reads that
/// history back.
/// </summary>
public interface IErrorLogHarvestService
{
    /// <summary>
    /// Reads recent rows from the given log source and persists any not already stored.
    /// </summary>
    Task<ErrorLogHarvestResult> HarvestAsync(string serverId, ErrorLogSource source, CancellationToken ct = default);

    /// <summary>Reads one persisted row (used by the drill-in view) -- <c>null</c> if missing.</summary>
    Task<ErrorLogEvent?> GetEventAsync(string serverId, long id, CancellationToken ct = default);

    /// <summary>
    /// Reads persisted error-log history with optional filtering (source / min-severity /
    /// free-text search) plus pagination, always scoped to <paramref name="serverId"/>.
    /// </summary>
    Task<ErrorLogHistoryPage> GetHistoryAsync(
        string serverId,
        ErrorLogSource? source,
        ErrorLogLevel? minLevel,
        string? search,
        int hours,
        int pageSize,
        int currentPage,
        CancellationToken ct = default);
}
