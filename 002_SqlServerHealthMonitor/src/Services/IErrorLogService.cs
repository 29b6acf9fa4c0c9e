using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Reads SQL Server error log files directly from a target server.
/// </summary>
public interface IErrorLogService
{
    /// <summary>Lists the instance's available error log files (current + archived).</summary>
    Task<List<ErrorLogFileInfo>> GetLogFilesAsync(string connectionString, ErrorLogSource source,
        CancellationToken ct = default);

    /// <summary>
    /// Reads rows from an error log file as described by <paramref name="query"/>.
    /// </summary>
    Task<ErrorLogReadResult> ReadAsync(string connectionString, ErrorLogQuery query, CancellationToken ct = default);
}
