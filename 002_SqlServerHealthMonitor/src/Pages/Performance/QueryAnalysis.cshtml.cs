/*
 * Serves a Razor page that analyzes one SQL query against a monitored server chosen from a list.
 * The page handlers first load the server list, then call AnalyzeQueryAsync. That method builds
 * the query's clause-block shape locally, then sends the text and the server's connection string
 * to the query analysis service, and stores the results and messages on page properties for the
 * view. The export handler repeats that analysis from query-string values and returns the result
 * as a JSON file. A separate JSON POST handler passes one missing-index recommendation to the
 * index monitoring service for merge advice. Static helpers flatten the shape tree and map shape
 * enums to localization resource keys.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using QueryAnalysis.Core.Models;
using QueryAnalysis.Core.Services;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using System.Text.Json;
using System.Text;

namespace SqlServerHealthMonitor.Pages.Performance
{
    /// <summary>
    /// Page state is rebuilt on every request, so each handler reloads the servers itself before
    /// anything reads AvailableServers.
    /// </summary>
    public class QueryAnalysisModel : PageModel
    {
        private readonly IQueryAnalysisService _queryAnalysisService;
        private readonly IMultiServerService _multiServerService;
        /// <summary>
        /// Used only by the merge-advisor handler.
        /// </summary>
        private readonly IIndexMonitoringService _indexMonitoringService;
        private readonly ILogger<QueryAnalysisModel> _logger;

        public QueryAnalysisModel(
            IQueryAnalysisService queryAnalysisService,
            IMultiServerService multiServerService,
            IIndexMonitoringService indexMonitoringService,
            ILogger<QueryAnalysisModel> logger)
        {
            _queryAnalysisService = queryAnalysisService;
            _multiServerService = multiServerService;
            _indexMonitoringService = indexMonitoringService;
            _logger = logger;
        }

        /// <summary>Runs the merge advisor for one recommendation row — returns the server's existing
        /// indexes on the recommended table plus the missing-index recommendation's overlap with them.
        /// The recommendation columns travel in the POST body (not the query string) so a long, awkward
        /// key never needs percent-encoding.</summary>
        public async Task<IActionResult> OnPostMergeAdvisorAsync([FromBody] MergeAdvisorRequest request)
        {
            // Failures come back as JSON with an error property and a normal success status, so
            // the calling script has to check for that property rather than rely on the HTTP
            // status.
            if (request == null || string.IsNullOrEmpty(request.ServerId))
                return new JsonResult(new { error = "Missing server id." });

            if (string.IsNullOrWhiteSpace(request.DatabaseName))
                return new JsonResult(new { error = "Database name not available for this recommendation — cannot inspect existing indexes." });

            try
            {
                // This handler does not call LoadServersAsync, so it looks the server up from the
                // service directly instead of using AvailableServers.
                var servers = await _multiServerService.GetServersAsync();
                var server = servers.FirstOrDefault(s => s.Id == request.ServerId);
                if (server == null)
                    return new JsonResult(new { error = "Server not found." });

                // The ?? fallbacks are still needed despite the request class defaults, because an
                // explicit JSON null overwrites a property initializer; a body with "schemaName":
                // null is sent as "dbo".
                var result = await _indexMonitoringService.AnalyzeIndexImpactAsync(
                    server.ConnectionString,
                    request.DatabaseName,
                    request.SchemaName ?? "dbo",
                    request.TableName ?? string.Empty,
                    request.EqualityColumns ?? string.Empty,
                    request.InequalityColumns ?? string.Empty,
                    request.IncludedColumns ?? string.Empty);

                // Property names are written in camelCase here because they are the keys the
                // client script reads.
                return new JsonResult(new
                {
                    overallAction = result.OverallAction,
                    existingIndexes = result.ExistingIndexes,
                    mergeOptions = result.MergeOptions,
                    analysisErrors = result.AnalysisErrors
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error running merge advisor for query analysis");
                // The exception message itself is returned to the client as the error text.
                return new JsonResult(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Bound only on POST, from the free-text form; the GET-bindable QueryText carries the
        /// query in links instead.
        /// </summary>
        [BindProperty]
        public string InputQueryText { get; set; } = string.Empty;

        /// <summary>
        /// These three bind on GET as well, so a link or the export URL can carry the server, query
        /// and hash.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? SelectedServerId { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? QueryText { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? QueryHash { get; set; }

        public QueryAnalysisResult? AnalysisResult { get; set; }
        public List<SqlServerInstance> AvailableServers { get; set; } = new();
        public SelectList ServerSelectList { get; set; } = new(new List<SelectListItem>());
        public string? ErrorMessage { get; set; }
        public string? SuccessMessage { get; set; }
        public bool IsAnalyzing { get; set; }

        /// <summary>Parsed clause-block tree for the current query — the query shape viewer. Null until a
        /// query is analyzed.</summary>
        public QueryShape? Shape { get; set; }

        /// <summary>Shape blocks flattened depth-first for rendering — <see cref="QueryBlock"/> is a tree,
        /// but the shape viewer shows one indented list, like the catalog sections.</summary>
        public List<QueryBlockRow> ShapeBlocks => Flatten(Shape?.Root);

        public async Task OnGetAsync()
        {
            await LoadServersAsync();
            
            // LoadServersAsync has already defaulted SelectedServerId to the first server, so a
            // GET with only QueryText in the query string is still analyzed, against that first
            // server.
            if (!string.IsNullOrEmpty(QueryText) && !string.IsNullOrEmpty(SelectedServerId))
            {
                await AnalyzeQueryAsync(QueryText);
            }
        }

        public async Task<IActionResult> OnPostAnalyzeAsync()
        {
            await LoadServersAsync();

            // The text is trimmed first, so a whitespace-only entry such as "   " counts as empty
            // and is rejected.
            if (string.IsNullOrEmpty(InputQueryText?.Trim()))
            {
                ErrorMessage = "Please enter a SQL query to analyze.";
                return Page();
            }

            // After LoadServersAsync this is reachable only when nothing was posted and no servers
            // are available, for example when loading the list failed.
            if (string.IsNullOrEmpty(SelectedServerId))
            {
                ErrorMessage = "Please select a server for analysis.";
                return Page();
            }

            await AnalyzeQueryAsync(InputQueryText.Trim());
            return Page();
        }

        public async Task<IActionResult> OnPostAnalyzeFromTableAsync(string queryText, string? queryHash)
        {
            await LoadServersAsync();
            
            // The table passes the raw statement text; without it the user is sent back to the
            // queries page instead of this one.
            if (string.IsNullOrEmpty(queryText))
            {
                ErrorMessage = "Query text is required for analysis.";
                return RedirectToPage("/Performance/Queries");
            }

            if (string.IsNullOrEmpty(SelectedServerId))
            {
                ErrorMessage = "Please select a server for analysis.";
                return RedirectToPage("/Performance/Queries");
            }

            // Copying the text into the form field lets the page show the analyzed query in its
            // input box.
            InputQueryText = queryText;
            // The hash from the table row is passed through so the service can match the
            // statement's recorded statistics.
            await AnalyzeQueryAsync(queryText, queryHash);
            return Page();
        }

        private async Task LoadServersAsync()
        {
            try
            {
                AvailableServers = await _multiServerService.GetServersAsync();
                
                // The leading entry has an empty value, so choosing it posts an empty
                // SelectedServerId.
                var serverItems = new List<SelectListItem>
                {
                    new SelectListItem { Value = "", Text = "Select Server", Selected = string.IsNullOrEmpty(SelectedServerId) }
                };
                
                serverItems.AddRange(AvailableServers.Select(s => new SelectListItem 
                { 
                    Value = s.Id, 
                    Text = s.Name,
                    Selected = s.Id == SelectedServerId
                }));
                
                ServerSelectList = new SelectList(serverItems, "Value", "Text", SelectedServerId);
                
                // The default is applied after the select list is built; it gives
                // AnalyzeQueryAsync a server to use when the request named none.
                if (string.IsNullOrEmpty(SelectedServerId) && AvailableServers.Any())
                {
                    SelectedServerId = AvailableServers.First().Id;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading servers");
                ErrorMessage = "Error loading server list.";
            }
        }

        /// <summary>
        /// Requires AvailableServers to be loaded first, because the server is found only in that
        /// list; with an empty list every call ends with "Selected server not found."
        /// </summary>
        private async Task AnalyzeQueryAsync(string queryText, string? queryHash = null)
        {
            try
            {
                IsAnalyzing = true;
                // Clearing here replaces any message set earlier in the request, including the
                // server-load error.
                ErrorMessage = null;

                // Shape analysis needs no server connection — build the viewer's data first
                Shape = QueryShapeAnalyzer.Analyze(queryText);

                // Shape is assigned before this lookup, so the shape viewer still renders when the
                // server is missing or the service call throws.
                var server = AvailableServers.FirstOrDefault(s => s.Id == SelectedServerId);
                if (server == null)
                {
                    ErrorMessage = "Selected server not found.";
                    return;
                }

                AnalysisResult = await _queryAnalysisService.AnalyzeQueryAsync(server.ConnectionString, queryText, queryHash);

                // The service can return a usable result that also carries an error text; the
                // result is kept so partial findings still show alongside the message.
                if (!string.IsNullOrEmpty(AnalysisResult.ErrorMessage))
                {
                    ErrorMessage = $"Analysis completed with errors: {AnalysisResult.ErrorMessage}";
                }
                else
                {
                    SuccessMessage = "Query analysis completed successfully.";
                }

                QueryText = queryText;
                // A hash supplied by the caller takes precedence; otherwise the one reported by
                // the service is kept for the page and its export link.
                QueryHash = queryHash ?? AnalysisResult.QueryHash;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error analyzing query: {QueryText}", queryText);
                ErrorMessage = $"Error analyzing query: {ex.Message}";
            }
            finally
            {
                // Runs after early returns and exceptions as well, so the flag is always false by
                // the time the page renders.
                IsAnalyzing = false;
            }
        }

        public async Task<IActionResult> OnGetExportAnalysisAsync()
        {
            // The export link carries the server, query text and hash; the query is analysed again
            // for the file, as OnGetAsync does for the page.
            if (!string.IsNullOrEmpty(QueryText) && !string.IsNullOrEmpty(SelectedServerId))
            {
                await LoadServersAsync();
                await AnalyzeQueryAsync(QueryText, QueryHash);
            }

            // AnalysisResult stays null when the query or server is missing from the URL, the
            // server is not found, or the service throws; the user is then redirected to the bare
            // page.
            if (AnalysisResult == null)
            {
                return RedirectToPage();
            }

            try
            {
                // Only these fields go into the file; the shape tree and page messages are left
                // out.
                var exportData = new
                {
                    AnalysisTimestamp = AnalysisResult.AnalysisTimestamp,
                    QueryText = AnalysisResult.QueryText,
                    PerformanceScore = AnalysisResult.PerformanceScore,
                    OverallRecommendation = AnalysisResult.OverallRecommendation,
                    Statistics = AnalysisResult.QueryStatistics,
                    MissingIndexSuggestions = AnalysisResult.MissingIndexSuggestions,
                    IndexRecommendations = AnalysisResult.IndexRecommendations,
                    OptimizationSuggestions = AnalysisResult.OptimizationSuggestions
                };

                var jsonOptions = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };

                var jsonString = JsonSerializer.Serialize(exportData, jsonOptions);
                // The timestamp uses the web server's local clock in yyyyMMdd_HHmmss form, so
                // exports made in the same second get the same name.
                var fileName = $"query_analysis_{DateTime.Now:yyyyMMdd_HHmmss}.json";

                return File(Encoding.UTF8.GetBytes(jsonString), "application/json", fileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error exporting analysis");
                ErrorMessage = "Error exporting analysis data.";
                // An export failure renders the page with the error message instead of returning a
                // file.
                return Page();
            }
        }

        /// <summary>Body for the merge-advisor call — the recommendation being reviewed, since it
        /// already carries the database name and the exact equality / inequality / included columns to
        /// compare against the server's existing indexes. Bound from JSON via <see cref="FromBodyAttribute"/>
        /// so the long recommendation columns never go through the query string.</summary>
        public class MergeAdvisorRequest
        {
            public string ServerId { get; set; } = string.Empty;
            public string DatabaseName { get; set; } = string.Empty;
            /// <summary>
            /// JSON binding runs these initializers only for properties absent from the body; a
            /// property sent as null stays null, which is why the handler applies its own
            /// fallbacks.
            /// </summary>
            public string SchemaName { get; set; } = "dbo";
            public string TableName { get; set; } = string.Empty;
            public string EqualityColumns { get; set; } = string.Empty;
            public string InequalityColumns { get; set; } = string.Empty;
            public string IncludedColumns { get; set; } = string.Empty;
        }

        #region Shape viewer helpers

        /// <summary>A rendered row of the shape tree — the block plus its nesting depth.</summary>
        public sealed record QueryBlockRow(int Depth, QueryBlock Block);

        /// <summary>Depth-first flattening of the block tree, each block tagged with its depth.</summary>
        public static List<QueryBlockRow> Flatten(QueryBlock? root)
        {
            // Returns an empty list for a null root, so the view can loop over it without a null
            // check.
            var rows = new List<QueryBlockRow>();
            Walk(root, 0, rows);
            return rows;
        }

        /// <summary>
        /// Visits blocks in pre-order, so a parent always comes before its descendants. For a root
        /// with children A and B, where B has child C, the rows come out as root 0, A 1, B 1, C 2.
        /// Recursion depth equals the tree's nesting depth.
        /// </summary>
        private static void Walk(QueryBlock? block, int depth, List<QueryBlockRow> rows)
        {
            if (block == null)
                return;

            // Each block is added before its children are walked; that ordering produces the
            // indented list.
            rows.Add(new QueryBlockRow(depth, block));
            // The row's depth is the indent level the view applies to that block.
            foreach (var child in block.Children)
                Walk(child, depth + 1, rows);
        }

        /// <summary>Resource key for a column origin chip. Enum → key plugs into the localization
        /// convention (<c>QueryColumnOrigin.Column</c> → <c>QShapeOriginColumn</c>),
        /// not a hardcoded label.</summary>
        public static string OriginKey(QueryColumnOrigin origin) => origin switch
        {
            QueryColumnOrigin.Expression => "QShapeOriginExpression",
            QueryColumnOrigin.Star => "QShapeOriginStar",
            QueryColumnOrigin.Unresolved => "QShapeOriginUnresolved",
            _ => "QShapeOriginColumn"
        };

        /// <summary>Resource key for an expression-kind pill — the same enum→key convention as
        /// <see cref="OriginKey"/>: <c>QueryExpressionKind.Aggregate</c> → <c>QShapeKindAggregate</c>.
        /// <see cref="QueryExpressionKind.None"/> (a plain column, never shown as a pill) maps to empty.</summary>
        public static string ExpressionKindKey(QueryExpressionKind kind) => kind switch
        {
            QueryExpressionKind.Aggregate => "QShapeKindAggregate",
            QueryExpressionKind.WindowFunction => "QShapeKindWindow",
            QueryExpressionKind.Case => "QShapeKindCase",
            QueryExpressionKind.Function => "QShapeKindFunction",
            QueryExpressionKind.Conversion => "QShapeKindConversion",
            QueryExpressionKind.Arithmetic => "QShapeKindArithmetic",
            QueryExpressionKind.Subquery => "QShapeKindSubquery",
            QueryExpressionKind.Constant => "QShapeKindConstant",
            _ => string.Empty
        };

        /// <summary>Resource key for a block-kind chip — same enum→key convention as
        /// <see cref="OriginKey"/>: <c>QueryBlockKind.Cte</c> → <c>QShapeBlockCte</c>, so the chip text
        /// localizes with the rest of the UI instead of hardcoding English.</summary>
        public static string BlockKindKey(QueryBlockKind kind) => kind switch
        {
            QueryBlockKind.Cte => "QShapeBlockCte",
            QueryBlockKind.DerivedTable => "QShapeBlockDerived",
            QueryBlockKind.Subquery => "QShapeBlockSubquery",
            QueryBlockKind.SetOperationPart => "QShapeBlockSetOperation",
            _ => "QShapeBlockStatement"
        };

        #endregion
    }
}
