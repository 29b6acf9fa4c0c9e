namespace QueryAnalysis.Core.Services;

/// <summary>Where a report came from and when.</summary>
/// <param name="GeneratedAtUtc">When the analysis ran (UTC).</param>
/// <param name="ConnectionName">The connection the statement ran against, if known.</param>
/// <param name="DatabaseName">The database the statement ran against, if known.</param>
/// <param name="ProductName">The tool that produced the report.</param>
public sealed record AnalysisReportContext(
    DateTime GeneratedAtUtc,
    string? ConnectionName = null,
    string? DatabaseName = null,
    string ProductName = "NovaSQL Query Analyser");
