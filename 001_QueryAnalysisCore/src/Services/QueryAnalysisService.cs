using System.Globalization;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Analyses a query from its execution plan: the estimated plan of the text (SHOWPLAN_XML, so
/// nothing is run), or for a query hash the cached plan and the runtime figures of the plan
/// cache. The plan is read with <see cref="PlanXmlReader"/>, advised on with
/// <see cref="PlanOptimizationAdvisor"/> and its texts localized with <see cref="SuggestionTexts"/>
/// in the current UI culture.
/// </summary>
public class QueryAnalysisService : IQueryAnalysisService
{
    /// <summary>The one column of the result set a server answers with under SHOWPLAN_XML.</summary>
    private const string ShowplanColumn = "Microsoft SQL Server 2005 XML Showplan";

    private const int CommandTimeoutSeconds = 30;

    /// <summary>An operator with at least this share of the statement's cost is a key operation.</summary>
    private const double KeyOperationCostPercent = 10;

    /// <summary>Score points a finding costs, by its priority.</summary>
    private static readonly Dictionary<string, double> FindingPenalty = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Critical"] = 25, ["High"] = 15, ["Medium"] = 8, ["Low"] = 3
    };

    /// <summary>Score points the plan's estimated cost band costs.</summary>
    private static readonly Dictionary<string, double> CostPenalty = new()
    {
        ["Low"] = 0, ["Medium"] = 5, ["High"] = 10, ["Very High"] = 20
    };

    private const string CachedPlanSql = @"
        SELECT TOP (1)
            TRY_CAST(qp.query_plan AS NVARCHAR(MAX)) AS query_plan_xml
        FROM sys.dm_exec_query_stats qs
        CROSS APPLY sys.dm_exec_query_plan(qs.plan_handle) qp
        WHERE qs.query_hash = CONVERT(BINARY(8), @QueryHash, 1)
          AND qp.query_plan IS NOT NULL
        ORDER BY qs.last_execution_time DESC;";

    /// <summary>All cached plans of the query shape together; times in the DMV are microseconds.</summary>
    private const string StatisticsSql = @"
        SELECT
            SUM(qs.execution_count) AS execution_count,
            SUM(qs.total_worker_time) / 1000.0 / NULLIF(SUM(qs.execution_count), 0) AS avg_cpu_time_ms,
            SUM(qs.total_elapsed_time) / 1000.0 / NULLIF(SUM(qs.execution_count), 0) AS avg_duration_ms,
            SUM(qs.total_logical_reads) / NULLIF(SUM(qs.execution_count), 0) AS avg_logical_reads,
            SUM(qs.total_physical_reads) / NULLIF(SUM(qs.execution_count), 0) AS avg_physical_reads,
            SUM(qs.total_logical_writes) / NULLIF(SUM(qs.execution_count), 0) AS avg_logical_writes,
            MAX(qs.last_execution_time) AS last_execution_time,
            MIN(qs.creation_time) AS creation_time,
            GETDATE() AS server_time
        FROM sys.dm_exec_query_stats qs
        WHERE qs.query_hash = CONVERT(BINARY(8), @QueryHash, 1);";

    public async Task<QueryAnalysisResult> AnalyzeQueryAsync(string connectionString, string queryText, string? queryHash = null)
    {
        var result = new QueryAnalysisResult
        {
            AnalysisTimestamp = DateTime.UtcNow,
            QueryText = queryText,
            QueryHash = queryHash ?? string.Empty
        };
        var errors = new List<string>();

        QueryExecutionPlan? plan = null;
        try
        {
            // A query hash names plans the server has already compiled and run; only when none is
            // cached any more is the text compiled for an estimated plan.
            var cachedXml = string.IsNullOrWhiteSpace(queryHash) ? null : await ReadCachedPlanAsync(connectionString, queryHash);
            plan = cachedXml != null
                ? BuildPlan(cachedXml, PlanSource.Cache, queryText)
                : await GetExecutionPlanAsync(connectionString, queryText);
        }
        catch (Exception ex)
        {
            errors.Add(ex.Message);
        }

        if (plan != null)
        {
            if (plan.ErrorMessage != null) errors.Add(plan.ErrorMessage);
            Evaluate(result, plan);
        }

        // The plan names the query hash when none was given, so the figures of earlier runs of
        // the same query shape can be found too.
        if (!string.IsNullOrWhiteSpace(result.QueryHash))
        {
            try
            {
                result.QueryStatistics = await ReadStatisticsAsync(connectionString, result.QueryHash);
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }
        }

        result.ErrorMessage = errors.Count > 0 ? string.Join(" ", errors) : null;
        return result;
    }

    public QueryAnalysisResult AnalyzePlanXml(string planXml)
    {
        var plan = BuildPlan(planXml, PlanSource.Imported, null);
        var result = new QueryAnalysisResult
        {
            AnalysisTimestamp = DateTime.UtcNow,
            QueryText = plan.QueryText,
            ErrorMessage = plan.ErrorMessage
        };
        Evaluate(result, plan);
        return result;
    }

    public async Task<List<MissingIndexSuggestion>> GetMissingIndexSuggestionsForQueryAsync(string connectionString, string queryText)
    {
        var plan = await GetExecutionPlanAsync(connectionString, queryText);
        return MissingIndexesOf(plan);
    }

    /// <summary>
    /// The estimated plan: with SHOWPLAN_XML ON the server compiles the batch and answers with its
    /// plan instead of running it. The setting belongs to the session, so the connection is one of
    /// its own, never returned to the pool.
    /// </summary>
    public async Task<QueryExecutionPlan> GetExecutionPlanAsync(string connectionString, string queryText)
    {
        var builder = new SqlConnectionStringBuilder(connectionString) { Pooling = false };
        await using var connection = new SqlConnection(builder.ConnectionString);
        await connection.OpenAsync();

        await using (var showplan = new SqlCommand("SET SHOWPLAN_XML ON;", connection))
        {
            showplan.CommandTimeout = CommandTimeoutSeconds;
            await showplan.ExecuteNonQueryAsync();
        }

        string? planXml = null;
        await using (var command = new SqlCommand(queryText, connection))
        {
            command.CommandTimeout = CommandTimeoutSeconds;
            await using var reader = await command.ExecuteReaderAsync();
            do
            {
                var isShowplan = reader.FieldCount == 1 &&
                                 string.Equals(reader.GetName(0), ShowplanColumn, StringComparison.OrdinalIgnoreCase);
                while (await reader.ReadAsync())
                {
                    // The first plan of the batch is the one analysed.
                    if (isShowplan && planXml == null && !reader.IsDBNull(0))
                        planXml = reader.GetString(0);
                }
            } while (await reader.NextResultAsync());
        }

        return planXml == null
            ? new QueryExecutionPlan { QueryText = queryText, ErrorMessage = "The server returned no execution plan for this query." }
            : BuildPlan(planXml, PlanSource.Estimated, queryText);
    }

    public async Task<List<IndexRecommendation>> GetIndexRecommendationsAsync(string connectionString, QueryPerformanceInfo query)
    {
        var result = await AnalyzeQueryAsync(connectionString, query.QueryText, query.QueryHash);
        return result.IndexRecommendations;
    }

    public async Task<List<QueryOptimizationSuggestion>> GetOptimizationSuggestionsAsync(string connectionString, QueryPerformanceInfo query)
    {
        var result = await AnalyzeQueryAsync(connectionString, query.QueryText, query.QueryHash);
        return result.OptimizationSuggestions;
    }

    /// <summary>Reads a plan's XML into the plan model; queryText null takes the plan's first statement.</summary>
    private static QueryExecutionPlan BuildPlan(string planXml, PlanSource source, string? queryText)
    {
        var operators = PlanXmlReader.ReadOperatorTree(planXml);
        var statements = PlanXmlReader.ReadStatements(planXml);
        var plan = new QueryExecutionPlan
        {
            ExecutionPlanXml = planXml,
            Source = source,
            QueryText = queryText ?? statements.FirstOrDefault()?.StatementText ?? string.Empty,
            EstimatedCost = PlanXmlReader.TotalStatementCost(planXml),
            EstimatedRows = PlanXmlReader.CostliestStatementRootRows(planXml),
            DegreeOfParallelism = PlanXmlReader.DegreeOfParallelism(planXml),
            Operators = operators,
            OperatorTree = operators.Where(op => op.Depth == 0).ToList(),
            Statements = statements,
            Parameters = PlanXmlReader.ReadParameters(planXml).ToList(),
            MissingIndexes = PlanXmlReader.ReadMissingIndexes(planXml)
                .Select(index => index.CreateIndexSql).Where(sql => sql.Length > 0).ToList(),
            KeyOperations = operators.Where(op => op.CostPercent >= KeyOperationCostPercent)
                .OrderByDescending(op => op.CostPercent)
                .Select(op => $"{Describe(op)}: {op.CostPercent.ToString("F1", CultureInfo.InvariantCulture)} %").ToList(),
            TableScans = operators.Where(op => PlanOptimizationAdvisor.IsScan(op.PhysicalOp)).Select(Describe).ToList(),
            IndexSeeks = operators.Where(op => op.PhysicalOp is "Index Seek" or "Clustered Index Seek").Select(Describe).ToList(),
            Warnings = operators.SelectMany(op => op.Warnings.Select(warning => WarningText(op, warning))).Distinct().ToList()
        };
        if (operators.Count == 0)
            plan.ErrorMessage = "The execution plan could not be read.";
        return plan;
    }

    /// <summary>Advice, index suggestions, score and the localized texts of one plan.</summary>
    private static void Evaluate(QueryAnalysisResult result, QueryExecutionPlan plan)
    {
        result.ExecutionPlan = plan;
        if (string.IsNullOrEmpty(result.QueryHash))
            result.QueryHash = QueryHashOf(plan.ExecutionPlanXml) ?? string.Empty;

        result.OptimizationSuggestions = PlanOptimizationAdvisor.Advise(plan);
        SuggestionTexts.Localize(result.OptimizationSuggestions);
        result.MissingIndexSuggestions = MissingIndexesOf(plan);
        result.IndexRecommendations = result.MissingIndexSuggestions.Select(Recommend).ToList();

        // Without a plan there is nothing to grade.
        if (!plan.HasPlan || plan.Operators.Count == 0) return;

        // Each finding takes points by its priority, and a costly plan some more.
        var score = 100
                    - result.OptimizationSuggestions.Sum(s => FindingPenalty.GetValueOrDefault(s.Priority))
                    - CostPenalty.GetValueOrDefault(plan.CostCategory);
        result.PerformanceScore = Math.Clamp(score, 0, 100);
        result.PerformanceCategoryDisplay = SuggestionTexts.RatingLabel(result.PerformanceCategory);
        result.OverallRecommendation = SuggestionTexts.OverallRecommendation(result.PerformanceScore);
    }

    /// <summary>
    /// The optimizer's own missing indexes, then an index for each dominant scan on a table the
    /// optimizer named none for.
    /// </summary>
    private static List<MissingIndexSuggestion> MissingIndexesOf(QueryExecutionPlan plan)
    {
        if (!plan.HasPlan) return new List<MissingIndexSuggestion>();
        var suggestions = PlanXmlReader.ReadMissingIndexes(plan.ExecutionPlanXml!);
        suggestions.AddRange(PlanOptimizationAdvisor.ProposeIndexes(plan)
            .Where(proposal => !suggestions.Any(s =>
                string.Equals(s.TableName, proposal.TableName, StringComparison.OrdinalIgnoreCase)
                && (proposal.SchemaName.Length == 0 || string.Equals(s.SchemaName, proposal.SchemaName, StringComparison.OrdinalIgnoreCase)))));
        return suggestions;
    }

    private static IndexRecommendation Recommend(MissingIndexSuggestion suggestion)
    {
        var table = string.IsNullOrEmpty(suggestion.SchemaName) ? suggestion.TableName : suggestion.SchemaName + "." + suggestion.TableName;
        var fromPlan = suggestion.AnalysisContext == "ExecutionPlan";
        return new IndexRecommendation
        {
            Priority = suggestion.Priority switch { "Critical" => 1, "High" => 2, "Medium" => 3, _ => 4 },
            Type = "NONCLUSTERED INDEX",
            RecommendationType = "CREATE",
            Reason = fromPlan ? "MISSING_INDEX" : "SCAN_PREDICATE",
            Description = $"Nonclustered index on {table}",
            DatabaseName = string.IsNullOrEmpty(suggestion.DatabaseName) ? null : suggestion.DatabaseName,
            SchemaName = string.IsNullOrEmpty(suggestion.SchemaName) ? null : suggestion.SchemaName,
            TableName = suggestion.TableName,
            EstimatedImpact = suggestion.QuerySpecificImpact,
            EstimatedImprovementPercent = suggestion.QuerySpecificImpact,
            SuggestedKeyColumns = string.Join(", ", new[] { suggestion.EqualityColumns, suggestion.InequalityColumns }
                .Where(columns => !string.IsNullOrWhiteSpace(columns))),
            SuggestedIncludedColumns = suggestion.IncludedColumns,
            ReasoningText = fromPlan
                ? "The optimizer recorded this index as missing while compiling the plan."
                : "A scan carries most of the statement's cost; an index on its predicate columns lets it seek.",
            RequiresDowntime = false,
            MaintenanceWindow = "ONLINE",
            SqlCommand = suggestion.CreateIndexSql
        };
    }

    private static async Task<string?> ReadCachedPlanAsync(string connectionString, string queryHash)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new SqlCommand(CachedPlanSql, connection);
        command.CommandTimeout = CommandTimeoutSeconds;
        command.Parameters.Add("@QueryHash", System.Data.SqlDbType.VarChar, 64).Value = NormalizeHash(queryHash);
        var value = await command.ExecuteScalarAsync();
        return value is string xml && xml.Length > 0 ? xml : null;
    }

    /// <summary>Null when the plan cache holds no run of the query shape.</summary>
    private static async Task<QueryStatistics?> ReadStatisticsAsync(string connectionString, string queryHash)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new SqlCommand(StatisticsSql, connection);
        command.CommandTimeout = CommandTimeoutSeconds;
        command.Parameters.Add("@QueryHash", System.Data.SqlDbType.VarChar, 64).Value = NormalizeHash(queryHash);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync() || reader.IsDBNull(0)) return null;

        double Number(string column) => reader[column] is DBNull ? 0 : Convert.ToDouble(reader[column], CultureInfo.InvariantCulture);
        DateTime Time(string column) => reader[column] is DateTime time ? time : default;
        return new QueryStatistics
        {
            ExecutionCount = (long)Number("execution_count"),
            AvgCpuTimeMs = Number("avg_cpu_time_ms"),
            AvgDurationMs = Number("avg_duration_ms"),
            AvgLogicalReads = (long)Number("avg_logical_reads"),
            AvgPhysicalReads = (long)Number("avg_physical_reads"),
            AvgLogicalWrites = (long)Number("avg_logical_writes"),
            LastExecutionTime = Time("last_execution_time"),
            CreationTime = Time("creation_time"),
            ServerTimeAtSample = Time("server_time")
        };
    }

    /// <summary>CONVERT with style 1 reads hex text only with its 0x prefix.</summary>
    private static string NormalizeHash(string queryHash) =>
        queryHash.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? queryHash : "0x" + queryHash;

    /// <summary>The QueryHash the plan's first statement carries, if any.</summary>
    private static string? QueryHashOf(string? planXml)
    {
        if (string.IsNullOrWhiteSpace(planXml)) return null;
        try
        {
            return XDocument.Parse(planXml).Descendants(PlanXmlReader.Ns + "StmtSimple")
                .Select(statement => statement.Attribute("QueryHash")?.Value)
                .FirstOrDefault(hash => !string.IsNullOrEmpty(hash));
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    /// <summary>"Index Seek: PlanAffectingConvert (Customers.Region)" — the column where the warning names one.</summary>
    private static string WarningText(PlanOperator op, string warning)
    {
        var column = op.WarningDetails.FirstOrDefault(detail => detail.Kind == warning && detail.Column != null)?.Column;
        return column == null ? $"{op.PhysicalOp}: {warning}" : $"{op.PhysicalOp}: {warning} ({column})";
    }

    private static string Describe(PlanOperator op) =>
        op.ObjectName == null ? op.PhysicalOp
        : op.IndexName == null ? $"{op.PhysicalOp} on {op.ObjectName}"
        : $"{op.PhysicalOp} on {op.ObjectName} ({op.IndexName})";
}
