namespace SqlServerHealthMonitor.Models;

/// <summary>
/// A database an index scan could not examine, and why.
/// </summary>
public class IndexScanSkip
{
    public long Id { get; set; }

    public Guid ScanRunId { get; set; }

    public string DatabaseName { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;

    /// <summary>How long the probe ran before giving up.</summary>
    public long ElapsedMs { get; set; }
}
