namespace SqlServerHealthMonitor.Models;

/// <summary>
/// A scheduled report assembled from the store, with its texts already in the report's culture;
/// <c>IReportRenderer</c> turns it into CSV or PDF.
/// </summary>
public class ReportDocument
{
    public string Title { get; set; } = string.Empty;

    /// <summary>The server name, or the all-servers text.</summary>
    public string Scope { get; set; } = string.Empty;

    public string ScopeLabel { get; set; } = string.Empty;

    public DateTime GeneratedAtUtc { get; set; }

    public string GeneratedLabel { get; set; } = string.Empty;

    /// <summary>Shown for an empty section that has no <see cref="ReportSection.EmptyNote"/>.</summary>
    public string NoDataNote { get; set; } = string.Empty;

    public List<ReportSection> Sections { get; set; } = new();
}

/// <summary>One titled table of a <see cref="ReportDocument"/>.</summary>
public class ReportSection
{
    public string Title { get; set; } = string.Empty;

    public IReadOnlyList<string> Columns { get; set; } = Array.Empty<string>();

    public IReadOnlyList<IReadOnlyList<string>> Rows { get; set; } = new List<IReadOnlyList<string>>();

    /// <summary>Shown instead of the table when there are no rows.</summary>
    public string? EmptyNote { get; set; }

    public bool HasRows => Rows.Count > 0;
}
