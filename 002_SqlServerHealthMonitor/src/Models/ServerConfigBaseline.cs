namespace SqlServerHealthMonitor.Models;

/// <summary>
/// Last seen value of one setting of a server, within a scope (Configuration, TraceFlag,
/// DatabaseOption, Database); the change harvest compares live values against it.
/// </summary>
public class ServerConfigBaseline
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public string Scope { get; set; } = string.Empty;

    /// <summary>Setting name, trace flag number, "database|option" or database name.</summary>
    public string SettingKey { get; set; } = string.Empty;

    public string? DatabaseName { get; set; }

    public string Value { get; set; } = string.Empty;

    /// <summary>UTC time the value was first seen.</summary>
    public DateTime CapturedAt { get; set; }
}
