using QueryAnalysis.Core.Models;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Full diagnostic breakdown of an index impact analysis.
/// </summary>
public class IndexImpactAnalysisResult
{
    public long EstimatedBytesPerRow { get; set; }
    public long EstimatedRowCount { get; set; }
    public long EstimatedTotalSizeBytes { get; set; }
    public bool ObjectResolved { get; set; }
    public List<ExistingIndexInfo> ExistingIndexes { get; set; } = new();
    public List<string> Conflicts { get; set; } = new();
    public List<IndexMergeOption> MergeOptions { get; set; } = new();
    /// <summary>
    /// Defaults to "CreateNew" until the analysis sets another action.
    /// </summary>
    public string OverallAction { get; set; } = "CreateNew";

    /// <summary>Table-wide reserved size at analysis time.</summary>
    public long TableReservedBytes { get; set; }

    public int MatchedColumnCount { get; set; }

    public List<string> AnalysisErrors { get; set; } = new();
}

/// <summary>
/// Diagnostic outcome of a fragmented-index scan: the scored indexes, plus which databases
/// were scanned and which were skipped, and why.
/// </summary>
public class FragmentedIndexScanResult
{
    public List<IndexInfo> Indexes { get; set; } = new();

    /// <summary>
    /// Counts only the databases that were examined. Skipped ones are listed separately with their
    /// reason.
    /// </summary>
    public int DatabasesScanned { get; set; }

    /// <summary>
    /// Null when no fragmentation was measured, instead of a misleading 0.
    /// </summary>
    public double? AverageFragmentation { get; set; }

    public List<DatabaseScanIssue> SkippedDatabases { get; set; } = new();
}

/// <summary>
/// Result of a missing-index DMV scan: the accepted suggestions, plus which databases were
/// skipped and why.
/// </summary>
public class MissingIndexScanDiagnostics
{
    public List<MissingIndexSuggestion> Suggestions { get; set; } = new();
    public int DatabasesScanned { get; set; }
    public List<DatabaseScanIssue> SkippedDatabases { get; set; } = new();
}

/// <summary>
/// Diagnostic outcome of an instance-wide index usage (unused-candidate) scan. It holds the
/// recommendations, which databases were scanned and which were skipped and why, and how
/// old the usage observation window is.
/// </summary>
public class IndexScanDiagnostics
{
    public List<IndexInfo> Indexes { get; set; } = new();
    public int DatabasesScanned { get; set; }
    public List<DatabaseScanIssue> SkippedDatabases { get; set; } = new();

    /// <summary>
    /// When the instance's index counters started accumulating (the last restart), or null
    /// when this cannot be determined. Every "usage" figure in these results is relative to
    /// this date: an index with zero seeks may simply not have been queried yet.
    /// </summary>
    public DateTime? UsageStatsSince { get; set; }
}

/// <summary>
/// One database that a live scan could not examine, and why.
/// </summary>
public class DatabaseScanIssue
{
    /// <summary>How long the probe ran before giving up.</summary>
    public long ElapsedMs { get; set; }

    public string DatabaseName { get; set; } = string.Empty;
    /// <summary>
    /// Holds the explanation shown to the operator for why this database was left out of the
    /// results.
    /// </summary>
    public string Reason { get; set; } = string.Empty;
}
