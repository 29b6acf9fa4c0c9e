namespace SqlServerHealthMonitor.Models;

/// <summary>The number of virtual log files in one database's transaction log.</summary>
public class VlfInfo
{
    public string DatabaseName { get; set; } = string.Empty;

    public int VlfCount { get; set; }

    /// <summary>"OK", "Warning" or "Critical".</summary>
    public string Status { get; set; } = string.Empty;
}
