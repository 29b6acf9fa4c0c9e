using System.Linq;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

// ---------------------------------------------------------------------------
// Display-only types — produced by LicenseOptimizationService, consumed by the views
// and workflows. Not persisted.
// ---------------------------------------------------------------------------

/// <summary>
/// Fleet-wide rollup of <see cref="LicenseAssessment"/> — core counts, how many
/// instances are downgrade candidates, and the estimated license saving.
/// </summary>
public class LicenseFleetSummary
{
    public int TotalLicensableCores { get; set; }
    public int EnterpriseCores { get; set; }
    public int DowngradeCandidateCount { get; set; }

    /// <summary>Estimated annual saving over all downgrade candidates, in <see cref="Currency"/>.</summary>
    public decimal TotalEstimatedAnnualSavings { get; set; }

    /// <summary>True when license prices are configured — otherwise savings carry no figure.</summary>
    public bool PricesConfigured { get; set; }

    /// <summary>
    /// True once any row has an assessment; an empty Rows list yields false.
    /// </summary>
    public bool AnyAssessed => Rows.Any(r => r.Assessment != null);

    public List<LicenseFleetRow> Rows { get; set; } = new();

    /// <summary>
    /// Instances worth looking at for consolidation; empty when there is
    /// nothing to consolidate.
    /// </summary>
    public List<LicenseFleetRow> ConsolidationCandidates { get; set; } = new();

    /// <summary>
    /// Mirrors LicenseCostSettings.Currency, so the totals are read in the currency the prices were
    /// entered in.
    /// </summary>
    public string Currency { get; set; } = "EUR";
    public int UtilisationWindowDays { get; set; } = 30;
}

/// <summary>One registered instance with its (possibly null) latest assessment.</summary>
public class LicenseFleetRow
{
    public SqlServerInstance? Server { get; set; }
    public LicenseAssessment? Assessment { get; set; }

    /// <summary>
    /// Licensable cores beyond what the peak CPU reading needs (at least two
    /// are always counted as busy). Zero when there is no CPU reading or no
    /// licensable core figure.
    /// </summary>
    public int WastedCores
    {
        get
        {
            // Worked example: 16 licensable cores at a 40% peak gives ceil(6.4) = 7 busy, so 9
            // wasted; at a 5% peak, busy rounds to 1 but is raised to 2, leaving 14.
            var peak = Assessment?.PeakCpuPercent;
            if (peak == null || Assessment!.LicensableCores <= 0)
                return 0;

            // The product is a double, so Ceiling rounds any fractional core up to a whole busy
            // core before the count is cast back to int.
            var busy = (int)Math.Ceiling(Assessment.LicensableCores * (peak.Value / 100.0));
            return Math.Max(0, Assessment.LicensableCores - Math.Max(busy, 2));
        }
    }
}

// ---------------------------------------------------------------------------
// Settings. The calculator takes these as plain values so it stays data-free
// and unit-testable.
// ---------------------------------------------------------------------------

/// <summary>
/// Per-company inputs for license-cost estimation and the background refresh
/// job. Prices are <b>per core-pack</b> (SQL Server licenses in pairs of cores).
/// </summary>
public class LicenseCostSettings
{
    /// <summary>
    /// Price per two-core pack, not per core; zero or less makes EstimateAnnualSavings return null,
    /// so savings carry no figure.
    /// </summary>
    public decimal EnterpriseCorePackAnnualPrice { get; set; }
    public decimal StandardCorePackAnnualPrice { get; set; }
    public string Currency { get; set; } = "EUR";
    /// <summary>
    /// Days of CPU history behind the peak reading that WastedCores and the verdicts rely on.
    /// </summary>
    public int UtilisationWindowDays { get; set; } = 30;

    /// <summary>Background recheck enabled.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Hours between fleet-wide assessments.</summary>
    public int IntervalHours { get; set; } = 24;

    /// <summary>
    /// Days a <see cref="LicenseAssessment"/> row is kept — one row per instance
    /// per check, so an unbounded table is the eventual failure mode. 400 days
    /// covers a year of history plus a report's lookback.
    /// </summary>
    public int RetentionDays { get; set; } = 400;
}
