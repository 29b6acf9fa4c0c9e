namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One panel-operator action in the <c>AuditLog</c> table.
/// </summary>
public class AuditLogEntry
{
    public long Id { get; set; }

    /// <summary>UTC time of the action.</summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    public string UserName { get; set; } = string.Empty;

    public string Action { get; set; } = string.Empty;

    public string? Target { get; set; }

    public string? Details { get; set; }

    public string? IpAddress { get; set; }

    public bool Success { get; set; }
}
