namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One change found on a monitored instance: a DDL or security event from its default trace, or
/// a configuration, trace-flag, database-option or database-lifecycle difference against the
/// stored <see cref="ServerConfigBaseline"/>.
/// </summary>
public class ServerChangeEvent
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    /// <summary>UTC time of the change (trace events), or of the harvest that noticed it (diffs).</summary>
    public DateTime OccurredAt { get; set; }

    /// <summary>UTC time the change was stored.</summary>
    public DateTime DetectedAt { get; set; }

    public ChangeCategory Category { get; set; }

    public ChangeSeverity Severity { get; set; }

    public string? DatabaseName { get; set; }

    /// <summary>Object, setting, option, trace flag ("TF 1222"), principal or database name.</summary>
    public string ObjectName { get; set; } = string.Empty;

    /// <summary>Created, Deleted, Altered, ValueChanged, Enabled, Disabled, RoleChanged, …</summary>
    public string ChangeType { get; set; } = string.Empty;

    public string? OldValue { get; set; }

    public string? NewValue { get; set; }

    /// <summary>Who made the change (trace events only).</summary>
    public string? LoginName { get; set; }

    public string? HostName { get; set; }

    public string? ApplicationName { get; set; }

    /// <summary>"DefaultTrace" or "ConfigDiff".</summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>Category, database, object, change type and second of the change; a change
    /// already stored with the same fingerprint is not stored again.</summary>
    public string Fingerprint { get; set; } = string.Empty;
}
