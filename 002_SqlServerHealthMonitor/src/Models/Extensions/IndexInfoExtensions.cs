namespace SqlServerHealthMonitor.Models.Extensions;

public static class IndexInfoExtensions
{
    /// <summary>
    /// No reads since the usage counters started, and not a primary key. An index whose usage was
    /// not loaded (UsageStats null) does not count as unused.
    /// </summary>
    public static bool IsUnused(this IndexInfo index) => index.UsageStats?.TotalReads == 0 && !index.IsPrimaryKey;
}
