namespace SqlServerHealthMonitor.Models;

/// <summary>
/// Usual rows returned per capture by one login on one server in one local hour of one weekday.
/// </summary>
public class LoginActivityBaseline
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public string LoginName { get; set; } = string.Empty;

    /// <summary>0 = Sunday … 6 = Saturday (local time).</summary>
    public int DayOfWeek { get; set; }

    /// <summary>0 … 23 (local time).</summary>
    public int Hour { get; set; }

    public double AvgRowsReturned { get; set; }

    public double StdDevRowsReturned { get; set; }

    public int SampleCount { get; set; }

    public DateTime LastUpdated { get; set; }
}
