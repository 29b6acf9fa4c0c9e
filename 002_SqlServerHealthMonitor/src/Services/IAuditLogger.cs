namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Writes a panel-operator action to the application <c>AuditLog</c> table.
/// </summary>
public interface IAuditLogger
{
    /// <summary>
    /// With the defaults, a successful action is recorded with no target or details.
    /// </summary>
    Task LogAsync(string action, string? target = null, string? details = null,
        bool success = true, string? overrideUserName = null);
}
