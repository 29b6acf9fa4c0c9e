using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One harvested line of a monitored server's SQL Server or SQL Agent error log, as
/// <see cref="ErrorLogEntryClassifier"/> read it.
/// </summary>
public class ErrorLogEvent
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public ErrorLogSource Source { get; set; }

    /// <summary>The line's own time stamp, in the monitored server's local time (as the log has it).</summary>
    public DateTime LoggedAt { get; set; }

    /// <summary>UTC time the line was stored.</summary>
    public DateTime HarvestedAt { get; set; }

    public ErrorLogLevel Level { get; set; }

    public ErrorLogCategory Category { get; set; }

    public int? ErrorNumber { get; set; }

    public int? Severity { get; set; }

    /// <summary>The log's ProcessInfo column (spid, Logon, Backup, …); the Agent log's error level.</summary>
    public string ProcessInfo { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    /// <summary>Whether the neighbouring log lines were stored with the line.</summary>
    public ErrorLogContextStatus ContextStatus { get; set; }

    /// <summary>The neighbouring log lines as a JSON array, when <see cref="ContextStatus"/> is Captured.</summary>
    public string? ContextJson { get; set; }
}
