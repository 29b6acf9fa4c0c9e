namespace QueryAnalysis.Core.Models;

/// <summary>
/// Query execution statistics.
/// </summary>
public class QueryStatistics
{
    /// <summary>Times this query shape has run.</summary>
    public long ExecutionCount { get; set; }
    /// <summary>Average worker (CPU) time per execution, in milliseconds.</summary>
    public double AvgCpuTimeMs { get; set; }
    /// <summary>Average elapsed time per execution, in milliseconds.</summary>
    public double AvgDurationMs { get; set; }
    /// <summary>Average logical (buffer-pool) page reads per execution.</summary>
    public long AvgLogicalReads { get; set; }
    /// <summary>Average physical (disk) page reads per execution.</summary>
    public long AvgPhysicalReads { get; set; }
    /// <summary>Average logical page writes per execution.</summary>
    public long AvgLogicalWrites { get; set; }
    /// <summary>When the cached plan last started executing (server time).</summary>
    public DateTime LastExecutionTime { get; set; }
    /// <summary>When the cached plan was compiled (server time).</summary>
    public DateTime CreationTime { get; set; }
    /// <summary>Server time when this sample was taken, so Age can be computed
    /// regardless of the local PC's clock.</summary>
    public DateTime ServerTimeAtSample { get; set; }

    /// <summary>
    /// Cache age as a timespan. Uses the server clock at sample time and the
    /// plan's creation time, never the local PC clock, and clamps negative ages
    /// (clock skew) to zero.
    /// </summary>
    public TimeSpan Age
    {
        get
        {
            // An unset sample time (DateTime.MinValue) yields zero, whatever CreationTime holds.
            if (ServerTimeAtSample == default)
            {
                return TimeSpan.Zero;
            }
            // There is no time-zone or Kind conversion, so both values must come from the same
            // server clock for the difference to mean anything.
            var age = ServerTimeAtSample - CreationTime;
            return age < TimeSpan.Zero ? TimeSpan.Zero : age;
        }
    }

    /// <summary>Days if the entry has been cached longer than a day, otherwise
    /// hours.</summary>
    public string FormattedAge
    {
        get
        {
            var age = Age;
            // The check is strictly greater than one day, and both parts truncate. Exactly 24
            // hours shows "0 hours", 30 hours shows "1 days", and 90 minutes shows "1 hours".
            return age.TotalDays > 1
                ? $"{age.Days} days"
                : $"{age.Hours} hours";
        }
    }
}
