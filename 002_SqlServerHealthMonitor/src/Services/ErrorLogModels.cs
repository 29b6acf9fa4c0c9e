using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>One error log file of an instance, as xp_enumerrorlogs lists it.</summary>
public class ErrorLogFileInfo
{
    /// <summary>0 is the current log, 1 the one before it, and so on.</summary>
    public int ArchiveNumber { get; set; }

    /// <summary>When the file was last written (server-local).</summary>
    public DateTime? LastWriteAt { get; set; }

    public long SizeBytes { get; set; }
}

/// <summary>What to read from one error log file.</summary>
public class ErrorLogQuery
{
    public ErrorLogSource Source { get; set; } = ErrorLogSource.SqlServer;

    public int ArchiveNumber { get; set; }

    /// <summary>Lower and upper time bounds, server-local; null for none.</summary>
    public DateTime? From { get; set; }

    public DateTime? To { get; set; }

    /// <summary>Both texts must occur in a line (xp_readerrorlog's two search strings).</summary>
    public string? Search { get; set; }

    public string? SecondarySearch { get; set; }

    /// <summary>Lines below this level are left out; null keeps every line.</summary>
    public ErrorLogLevel? MinLevel { get; set; }

    public int MaxRows { get; set; } = 2000;

    public bool NewestFirst { get; set; } = true;
}

/// <summary>One classified error log line.</summary>
public class ErrorLogEntry
{
    public DateTime? LogDate { get; set; }

    public string ProcessInfo { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    public ErrorLogLevel Level { get; set; }

    public ErrorLogCategory Category { get; set; }

    public int? ErrorNumber { get; set; }

    public int? Severity { get; set; }
}

public class ErrorLogReadResult
{
    /// <summary>At most <see cref="ErrorLogQuery.MaxRows"/> lines, in the order asked for.</summary>
    public List<ErrorLogEntry> Entries { get; set; } = new();

    /// <summary>Lines per level over every line that matched, also those past MaxRows.</summary>
    public Dictionary<ErrorLogLevel, int> CountsByLevel { get; set; } = new();

    /// <summary>More lines matched than <see cref="ErrorLogQuery.MaxRows"/>.</summary>
    public bool Truncated { get; set; }

    /// <summary>The server has no error log to read for this login or platform; see the reason.</summary>
    public bool IsUnavailable { get; set; }

    public string? UnavailableReason { get; set; }
}

/// <summary>One page of harvested error log events, newest first, with the harvest states.</summary>
public class ErrorLogHistoryPage
{
    public List<ErrorLogEvent> Events { get; set; } = new();

    /// <summary>Events matching the filters over all pages.</summary>
    public int TotalCount { get; set; }

    public List<ErrorLogHarvestState> HarvestStates { get; set; } = new();
}

/// <summary>What one harvest of one server and log source did.</summary>
public class ErrorLogHarvestResult
{
    /// <summary>This harvest set the baseline: its events were already in the log and raise no alert.</summary>
    public bool IsBaseline { get; set; }

    /// <summary>The events stored by this harvest.</summary>
    public List<ErrorLogEvent> Events { get; set; } = new();

    /// <summary>Why the log could not be read; null when it was.</summary>
    public string? Error { get; set; }
}

/// <summary>What happened on a server around one moment (<see cref="IErrorLogCorrelationService"/>).</summary>
public class ErrorLogCorrelation
{
    /// <summary>Change, deadlock, blocking and alert items, ordered by their offset from the moment.</summary>
    public List<ErrorLogCorrelationItem> Items { get; set; } = new();

    /// <summary>The stored performance sample nearest to the moment; null when the window has none.</summary>
    public DateTime? SampleAt { get; set; }

    public double? CpuUsagePercent { get; set; }

    public long? MemoryUsageMB { get; set; }

    public int? ActiveConnections { get; set; }

    public int? BlockedProcesses { get; set; }
}

public class ErrorLogCorrelationItem
{
    /// <summary>Local time of the item.</summary>
    public DateTime At { get; set; }

    /// <summary>"change", "deadlock", "blocking" or "alert".</summary>
    public string Kind { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string? Detail { get; set; }

    /// <summary>A Bootstrap colour name: danger, warning, info, secondary.</summary>
    public string Tone { get; set; } = "secondary";

    /// <summary>Seconds from the moment; negative before it.</summary>
    public double OffsetSeconds { get; set; }
}
