namespace SqlServerHealthMonitor.Models;

// SQL Server Agent jobs as read from msdb. Times are the server's local time (msdb keeps no
// zone); null means never or not scheduled.

/// <summary>A job with its state, last outcome, next run and the outcome counts of its recent runs.</summary>
public class AgentJobInfo
{
    public Guid JobId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Owner { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public DateTime DateCreated { get; set; }
    public DateTime DateModified { get; set; }
    public bool IsRunning { get; set; }
    public DateTime? CurrentRunStart { get; set; }
    /// <summary>msdb run_status: 0 failed, 1 succeeded, 2 retry, 3 canceled, 4 in progress.</summary>
    public int? LastRunStatus { get; set; }
    public DateTime? LastRunAt { get; set; }
    public int? LastRunDurationSeconds { get; set; }
    public DateTime? NextRunAt { get; set; }
    /// <summary>Of the last 20 job-level runs.</summary>
    public int RecentRunCount { get; set; }
    public int RecentSucceeded { get; set; }
    public int RecentFailed { get; set; }
}

/// <summary>A job step; the actions and the outcome are already described as text.</summary>
public class AgentJobStep
{
    public int StepId { get; set; }
    public string StepName { get; set; } = string.Empty;
    public string Subsystem { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
    public string OnSuccessAction { get; set; } = string.Empty;
    public string OnFailAction { get; set; } = string.Empty;
    public int RetryAttempts { get; set; }
    public int RetryIntervalMinutes { get; set; }
    public string OutputFileName { get; set; } = string.Empty;
    public string LastRunOutcome { get; set; } = string.Empty;
    public DateTime? LastRunAt { get; set; }
    public int? LastRunDurationSeconds { get; set; }
}

/// <summary>A schedule attached to a job.</summary>
public class AgentJobSchedule
{
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string FrequencyDescription { get; set; } = string.Empty;
    public DateTime? ActiveStartAt { get; set; }
    public DateTime? ActiveEndAt { get; set; }
    public DateTime? NextRunAt { get; set; }
}

/// <summary>A row of the job history: the job outcome (step 0) or one step's run.</summary>
public class AgentJobHistoryEntry
{
    public int InstanceId { get; set; }
    public int StepId { get; set; }
    public string StepName { get; set; } = string.Empty;
    /// <summary>msdb run_status, as <see cref="AgentJobInfo.LastRunStatus"/>.</summary>
    public int RunStatus { get; set; }
    public DateTime? RanAt { get; set; }
    public int DurationSeconds { get; set; }
    public int SqlSeverity { get; set; }
    public int SqlMessageId { get; set; }
    public string Message { get; set; } = string.Empty;
}
