/*
 * Declares index health checks: missing-index suggestions, fragmentation, unused and duplicate
 * indexes, a summary, maintenance history and execution, and impact analysis for a proposed index.
 * Most live checks take a connection string, while stored history and index lists are keyed by
 * server id.
 */
using SqlServerHealthMonitor.Models;
using QueryAnalysis.Core.Models; // For MissingIndexSuggestion

namespace SqlServerHealthMonitor.Services;

public interface IIndexMonitoringService
{
    Task<List<MissingIndexSuggestion>> GetMissingIndexSuggestionsAsync(string connectionString);
    Task<IndexHealthSummary> GetIndexHealthSummaryAsync(string connectionString);
    Task<List<IndexFragmentationInfo>> GetIndexFragmentationAsync(string connectionString);
    Task<List<IndexInfo>> GetUnusedIndexesAsync(string connectionString);
    /// <summary>
    /// This overload limits the scan to the named databases; the overload without a list takes only
    /// the connection string.
    /// </summary>
    Task<List<IndexInfo>> GetUnusedIndexesAsync(string connectionString, List<string> selectedDatabases);
    Task<List<IndexInfo>> GetDuplicateIndexesAsync(string connectionString);
    Task<List<IndexInfo>> GetDuplicateIndexesAsync(string connectionString, List<string> selectedDatabases);
    /// <summary>
    /// The diagnostics variants return scan diagnostics objects instead of bare lists.
    /// </summary>
    Task<IndexScanDiagnostics> GetUnusedIndexesWithDiagnosticsAsync(string connectionString, List<string> selectedDatabases);
    Task<IndexScanDiagnostics> GetDuplicateIndexesWithDiagnosticsAsync(string connectionString, List<string> selectedDatabases);
    Task<MissingIndexScanDiagnostics> GetMissingIndexSuggestionsWithDiagnosticsAsync(string connectionString);
    Task<List<IndexMaintenanceHistory>> GetIndexMaintenanceHistoryAsync(string serverId, DateTime fromDate, DateTime toDate);
    /// <summary>
    /// Looks up one database by server id and name, with a minimum fragmentation of 10 unless
    /// stated.
    /// </summary>
    Task<List<IndexInfo>> GetFragmentedIndexesAsync(string serverId, string databaseName, double minFragmentation = 10.0);
    /// <summary>
    /// Scans the listed databases through a connection string, with an explicit minimum
    /// fragmentation.
    /// </summary>
    Task<List<IndexInfo>> GetFragmentedIndexesAsync(string connectionString, double minFragmentation, List<string> selectedDatabases);
    Task<FragmentedIndexScanResult> GetFragmentedIndexesWithDiagnosticsAsync(string connectionString, double minFragmentation, List<string> selectedDatabases);
    Task<List<IndexInfo>> GetAllIndexesAsync(string serverId, string databaseName);
    Task<List<IndexInfo>> GetAllIndexesAsync(string serverId);
    /// <summary>
    /// The three overloads narrow from all indexes, to one server's, to one database's.
    /// </summary>
    Task<List<IndexInfo>> GetAllIndexesAsync();
    /// <summary>
    /// The maintenance type is passed as a string; the boolean reports the outcome.
    /// </summary>
    Task<bool> ExecuteIndexMaintenanceAsync(string serverId, string databaseName, string schemaName, string tableName, string indexName, string maintenanceType);
    /// <summary>
    /// Equality, inequality and included columns may each be null.
    /// </summary>
    Task<IndexImpactAnalysisResult> AnalyzeIndexImpactAsync(string connectionString, string databaseName, string schemaName, string tableName, string? equalityColumns, string? inequalityColumns, string? includedColumns);
}
