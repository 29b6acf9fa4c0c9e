namespace SqlServerHealthMonitor.Models;

/// <summary>
/// What one login did on one server between two captures (counter deltas of its sessions).
/// </summary>
public class LoginActivitySnapshot
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public string LoginName { get; set; } = string.Empty;

    /// <summary>UTC time of the capture that closed the window.</summary>
    public DateTime CapturedAt { get; set; }

    /// <summary>Length of the window since the previous capture.</summary>
    public int WindowSeconds { get; set; }

    public int Sessions { get; set; }

    public int ActiveRequests { get; set; }

    public long RowsReturned { get; set; }

    public long LogicalReads { get; set; }

    public long CpuMs { get; set; }

    public int DistinctHosts { get; set; }

    public int DistinctPrograms { get; set; }

    public string? TopHost { get; set; }

    public string? TopProgram { get; set; }
}
