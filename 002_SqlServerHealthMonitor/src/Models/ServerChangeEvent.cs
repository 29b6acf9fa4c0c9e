namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One change found on a monitored server by the change tracking harvest (default trace or
/// configuration diff).
/// </summary>
public class ServerChangeEvent
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public DateTime OccurredAt { get; set; }

    /// <summary>UTC time the change was stored.</summary>
    public DateTime DetectedAt { get; set; }

    public ChangeCategory Category { get; set; }

    public ChangeSeverity Severity { get; set; }

    public string? DatabaseName { get; set; }

    public string ObjectName { get; set; } = string.Empty;

    public string ChangeType { get; set; } = string.Empty;

    public string? OldValue { get; set; }

    public string? NewValue { get; set; }

    public string? LoginName { get; set; }

    public string? HostName { get; set; }

    public string? ApplicationName { get; set; }

    /// <summary>"DefaultTrace" or "ConfigDiff".</summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>Identifies the change so a later harvest does not store it twice.</summary>
    public string Fingerprint { get; set; } = string.Empty;
}
