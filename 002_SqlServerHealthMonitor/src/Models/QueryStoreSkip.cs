namespace SqlServerHealthMonitor.Models;

/// <summary>
/// A database (or, for a server too old for Query Store, "(server)") a collection run could not
/// read, and why.
/// </summary>
public class QueryStoreSkip
{
    public long Id { get; set; }

    public long RunId { get; set; }

    public string DatabaseName { get; set; } = string.Empty;

    public QueryStoreSkipReason Reason { get; set; }

    public string? Detail { get; set; }

    /// <summary>How long the database was read before it was given up.</summary>
    public long ElapsedMs { get; set; }
}
