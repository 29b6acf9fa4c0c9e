namespace SqlServerHealthMonitor.Services;

/// <summary>Settings section "LoginActivity": login-activity capture, baselines and anomaly alerts.</summary>
public class LoginActivitySettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>Minutes between captures; zero or less means 5.</summary>
    public int IntervalMinutes { get; set; } = 5;

    /// <summary>Days snapshots are kept; baselines look back at least 7 days.</summary>
    public int RetentionDays { get; set; } = 30;

    /// <summary>Comma-separated logins that get no snapshots (e.g. the monitor's own).</summary>
    public string? ExcludedLogins { get; set; }

    /// <summary>Lowest <see cref="LoginAnomalyLevel"/> (by name) that raises an alert.</summary>
    public string AlertLevel { get; set; } = nameof(LoginAnomalyLevel.High);

    public int AlertCooldownMinutes { get; set; } = 60;

    /// <summary>Observations a weekday/hour baseline needs before anything is judged against it.</summary>
    public int MinSamples { get; set; } = 20;

    /// <summary>Rows per capture below which nothing is reported.</summary>
    public long MinRowsReturned { get; set; } = 50000;

    public LoginAnomalyThresholds ToThresholds() => new()
    {
        MinSamples = MinSamples,
        MinRowsReturned = MinRowsReturned
    };
}
