/*
 * Groups one query's identifiers, text sample and object name with a list of its plan statistics.
 */
using Microsoft.Data.SqlClient;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using QueryAnalysis.Core;

namespace SqlServerHealthMonitor.Services
{
    public sealed class QueryStoreQueryStats
    {
        public long QueryId { get; init; }
        public string? QueryHash { get; init; }
        public string? QueryTextSample { get; init; }
        public string? ObjectName { get; init; }
        /// <summary>
        /// Get-only and created empty, so callers add plans in place rather than assigning a list.
        /// </summary>
        public List<QueryStorePlanStats> Plans { get; } = new();
    }
}
