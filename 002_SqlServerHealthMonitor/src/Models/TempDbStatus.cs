namespace SqlServerHealthMonitor.Models;

/// <summary>
/// Live tempdb state of a monitored server: space of the data files by kind of use, the files,
/// allocation contention and the sessions using the most space.
/// </summary>
public class TempDbStatus
{
    /// <summary>Size of the data files.</summary>
    public long TotalSizeMB { get; set; }

    /// <summary>Allocated part of the data files.</summary>
    public long UsedMB { get; set; }

    /// <summary>Unallocated share of the data files, 0–100.</summary>
    public double FreeSpacePercent { get; set; }

    public long VersionStorePageCount { get; set; }

    public long UserObjectPageCount { get; set; }

    public long InternalObjectPageCount { get; set; }

    /// <summary>Unallocated pages of the data files.</summary>
    public long FreePageCount { get; set; }

    public int DataFileCount { get; set; }

    public int LogicalCpuCount { get; set; }

    /// <summary>One data file per logical CPU, at most 8.</summary>
    public int RecommendedFileCount { get; set; }

    /// <summary>"Warning" with fewer data files than recommended, else "OK".</summary>
    public string FileCountStatus { get; set; } = string.Empty;

    /// <summary>Tasks waiting now on a PAGELATCH of a tempdb page.</summary>
    public int AllocationContentionCount { get; set; }

    /// <summary>"OK", "Warning" or "Critical".</summary>
    public string ContentionStatus { get; set; } = string.Empty;

    public List<TempDbFileInfo> Files { get; set; } = new();

    public List<TempDbConsumer> TopConsumers { get; set; } = new();
}

/// <summary>One tempdb file.</summary>
public class TempDbFileInfo
{
    public string FileName { get; set; } = string.Empty;

    public bool IsDataFile { get; set; }

    public long SizeMB { get; set; }

    public long UsedMB { get; set; }

    public double FreeSpacePercent { get; set; }
}

/// <summary>One user session's tempdb use (its finished and its running tasks).</summary>
public class TempDbConsumer
{
    public int SessionId { get; set; }

    public string LoginName { get; set; } = string.Empty;

    public string HostName { get; set; } = string.Empty;

    public string ProgramName { get; set; } = string.Empty;

    /// <summary>The session's current database.</summary>
    public string DatabaseName { get; set; } = string.Empty;

    /// <summary>Everything the session allocated in tempdb.</summary>
    public double TotalAllocMB { get; set; }

    /// <summary>Allocated minus deallocated: what the session holds now.</summary>
    public double NetUsageMB { get; set; }

    /// <summary>The session's most recent statement batch; null when not known.</summary>
    public string? QueryText { get; set; }
}
