namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One SQL Server licence assessment of one server: the facts read from the instance, the
/// Enterprise-only features found, the verdict and the estimated saving. A failed run is stored
/// too, with verdict Unknown and <see cref="ErrorMessage"/>. Its blockers are deleted with it
/// (cascade).
/// </summary>
public class LicenseAssessment
{
    public int Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    /// <summary>UTC time of the assessment.</summary>
    public DateTime AssessedAt { get; set; }

    // Instance facts (SERVERPROPERTY, sys.dm_os_sys_info, sys.configurations)

    public string Edition { get; set; } = string.Empty;

    public int EngineEdition { get; set; }

    public string ProductVersion { get; set; } = string.Empty;

    public string ProductLevel { get; set; } = string.Empty;

    public string? ProductUpdateLevel { get; set; }

    public int MajorVersion { get; set; }

    public int CpuCount { get; set; }

    /// <summary>Null where the server's sys.dm_os_sys_info has no socket columns.</summary>
    public int? SocketCount { get; set; }

    public int? CoresPerSocket { get; set; }

    public long PhysicalMemoryMB { get; set; }

    public long MaxServerMemoryMB { get; set; }

    // Databases read for persisted SKU features

    public int DatabaseCount { get; set; }

    public int DatabasesScanned { get; set; }

    public int DatabasesSkipped { get; set; }

    // Verdict

    public int LicensableCores { get; set; }

    public int CorePacks { get; set; }

    public EditionVerdict Verdict { get; set; }

    /// <summary>Annual saving of a downgrade, in <see cref="Currency"/>; null when there is none to state.</summary>
    public decimal? EstimatedAnnualSavings { get; set; }

    public string Currency { get; set; } = "EUR";

    // CPU use over the utilisation window, from PerformanceHistory

    public double? AvgCpuPercent { get; set; }

    public double? PeakCpuPercent { get; set; }

    public int UtilisationSampleCount { get; set; }

    /// <summary>Failure text (capped at 1900 characters by the service).</summary>
    public string? ErrorMessage { get; set; }

    public List<LicenseFeatureBlocker> Blockers { get; set; } = new();
}
