namespace SqlServerHealthMonitor.Models;

/// <summary>
/// Change-harvest cursor and status of one server (one row per server).
/// </summary>
public class ChangeHarvestState
{
    public string ServerId { get; set; } = string.Empty;

    /// <summary>UTC time of the last harvest, successful or not.</summary>
    public DateTime LastHarvestAt { get; set; }

    public DateTime? LastSuccessAt { get; set; }

    /// <summary>Message of the last failed harvest; null after a successful one.</summary>
    public string? LastError { get; set; }

    /// <summary>The instance has no default trace; only configuration diffs are harvested.</summary>
    public bool DefaultTraceUnavailable { get; set; }

    /// <summary>High-water mark in the default trace (instance-local time); null before the first read.</summary>
    public DateTime? LastTraceEventAt { get; set; }
}
