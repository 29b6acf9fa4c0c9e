using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Models;

/// <summary>The error log harvest cursor of one server and log source.</summary>
public class ErrorLogHarvestState
{
    public int Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public ErrorLogSource Source { get; set; }

    /// <summary>UTC time of the last harvest, successful or not.</summary>
    public DateTime? LastHarvestAt { get; set; }

    /// <summary>High-water mark: the newest stored line's time stamp (server-local, as the log has it).</summary>
    public DateTime? LastLoggedAt { get; set; }

    /// <summary>
    /// Set by the first successful harvest, which stores the lines already in the log without
    /// alerting on them; lines harvested after it are new.
    /// </summary>
    public bool IsBaselined { get; set; }

    /// <summary>Why the last harvest failed; null after a successful one.</summary>
    public string? LastError { get; set; }
}
