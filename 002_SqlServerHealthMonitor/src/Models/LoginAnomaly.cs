using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Models;

/// <summary>
/// A capture in which a login returned far more rows than its baseline for that hour of the week.
/// </summary>
public class LoginAnomaly
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public string LoginName { get; set; } = string.Empty;

    /// <summary>UTC time of detection.</summary>
    public DateTime DetectedAt { get; set; }

    /// <summary>Baseline bucket: local weekday (0 = Sunday) and hour.</summary>
    public int DayOfWeek { get; set; }

    public int Hour { get; set; }

    public LoginAnomalyLevel Level { get; set; }

    public string Reason { get; set; } = string.Empty;

    public double ObservedRows { get; set; }

    public double ExpectedRows { get; set; }

    /// <summary>Null when the baseline was flat and a ratio was used instead.</summary>
    public double? Sigma { get; set; }

    public int Sessions { get; set; }

    public long LogicalReads { get; set; }

    public int DistinctHosts { get; set; }

    public string? TopHost { get; set; }

    public string? TopProgram { get; set; }

    public DateTime? AcknowledgedAt { get; set; }

    public string? AcknowledgedBy { get; set; }
}
