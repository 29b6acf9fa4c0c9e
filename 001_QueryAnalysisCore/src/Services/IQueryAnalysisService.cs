using Microsoft.Data.SqlClient;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Interface for query analysis service.
/// </summary>
public interface IQueryAnalysisService
{
    /// <summary>
    /// Analyzes a SQL query.
    /// </summary>
    Task<QueryAnalysisResult> AnalyzeQueryAsync(string connectionString, string queryText, string? queryHash = null);

    /// <summary>
    /// Analyzes a pre-fetched execution plan XML (no DB connection) - for offline/imported plans.
    /// </summary>
    QueryAnalysisResult AnalyzePlanXml(string planXml);

    /// <summary>
    /// Gets missing index suggestions for a specific query.
    /// </summary>
    Task<List<MissingIndexSuggestion>> GetMissingIndexSuggestionsForQueryAsync(string connectionString, string queryText);

    /// <summary>
    /// Gets the execution plan for a query.
    /// </summary>
    Task<QueryExecutionPlan> GetExecutionPlanAsync(string connectionString, string queryText);

    /// <summary>
    /// Gets index recommendations for a query.
    /// </summary>
    Task<List<IndexRecommendation>> GetIndexRecommendationsAsync(
        string connectionString,
        QueryPerformanceInfo query);

    /// <summary>
    /// Gets optimization suggestions for a query.
    /// </summary>
    Task<List<QueryOptimizationSuggestion>> GetOptimizationSuggestionsAsync(
        string connectionString,
        QueryPerformanceInfo query);
}
