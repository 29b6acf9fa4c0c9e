/*
 * Razor page model that lists missing-index suggestions for one SQL Server instance, picked from
 * the servers the multi-server service returns. Rows are filtered by a minimum impact score and a
 * database-name substring, sorted descending by a chosen column, and paged. The GET handler and
 * the CSV export both go through LoadData, which builds the server drop-down, picks the target
 * server and then calls ProcessMissingIndexData to fill the filtered list, the current page and
 * the paging counters. A separate JSON post handler finds a server by id and passes the column
 * lists to the index service for an impact analysis.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Logging;
using QueryAnalysis.Core.Models;

namespace SqlServerHealthMonitor.Pages.Performance
{
    public class MissingIndexesModel : PageModel
    {
        private readonly IIndexMonitoringService _indexService;
        private readonly IMultiServerService _multiServerService;
        private readonly ILogger<MissingIndexesModel> _logger;

        /// <summary>
        /// When null, LoadData falls back to the first available server. An empty string, as sent
        /// by the "Select Server" option, does not fall back, so no suggestions are loaded.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? SelectedServerId { get; set; }

        /// <summary>
        /// Rows are kept when their score is at least this value, so the default 0 keeps every row
        /// with a non-negative score.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public double MinImpactScore { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? DatabaseFilter { get; set; }
        /// <summary>
        /// Any value not matched in ProcessMissingIndexData's switch sorts by impact score.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string SortBy { get; set; } = "ImpactScore";
        [BindProperty(SupportsGet = true)]
        public int PageSize { get; set; } = 20;
        /// <summary>
        /// ProcessMissingIndexData clamps this into the range 1 to TotalPages, so a page past the
        /// end shows the last page.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int CurrentPage { get; set; } = 1;

        /// <summary>
        /// Stays null until a server is found and queried, which leaves the derived lists empty.
        /// </summary>
        public List<MissingIndexSuggestion>? MissingIndexes { get; set; }
        /// <summary>
        /// Holds every row that passes the filters, unpaged and in service order; the export writes
        /// this list.
        /// </summary>
        public List<MissingIndexSuggestion> FilteredIndexes { get; set; } = new();
        /// <summary>
        /// Holds only the rows of the current page, in sorted order.
        /// </summary>
        public List<MissingIndexSuggestion> SortedIndexes { get; set; } = new();
        public int TotalCount { get; set; }
        public int TotalPages { get; set; }
        public bool HasPreviousPage => CurrentPage > 1;
        /// <summary>
        /// Stays false when nothing was loaded, because TotalPages is then 0.
        /// </summary>
        public bool HasNextPage => CurrentPage < TotalPages;
        public List<SqlServerInstance> AvailableServers { get; set; } = new();
        public SelectList ServerSelectList { get; set; } = new(new List<SelectListItem>());
        public string? SuccessMessage { get; set; }
        public string? ErrorMessage { get; set; }

        public MissingIndexesModel(
            IIndexMonitoringService indexService,
            IMultiServerService multiServerService,
            ILogger<MissingIndexesModel> logger)
        {
            _indexService = indexService;
            _multiServerService = multiServerService;
            _logger = logger;
        }

        public async Task OnGetAsync()
        {
            await LoadData();
        }

        /// <summary>
        /// Reads the request from the JSON body and reports every failure as a JSON object with an
        /// error property rather than as an exception.
        /// </summary>
        public async Task<IActionResult> OnPostAnalyzeImpactAsync([FromBody] AnalyzeImpactRequest request)
        {
            if (request == null || string.IsNullOrEmpty(request.ServerId))
                return new JsonResult(new { error = "Missing server id." });

            try
            {
                var servers = await _multiServerService.GetServersAsync();
                var server = servers.FirstOrDefault(s => s.Id == request.ServerId);
                if (server == null)
                    return new JsonResult(new { error = "Server not found." });

                // A JSON null can still overwrite a property's empty-string default, so each field
                // is coalesced back to empty before the call.
                var impact = await _indexService.AnalyzeIndexImpactAsync(
                    server.ConnectionString,
                    request.DatabaseName ?? string.Empty,
                    request.SchemaName ?? string.Empty,
                    request.TableName ?? string.Empty,
                    request.EqualityColumns ?? string.Empty,
                    request.InequalityColumns ?? string.Empty,
                    request.IncludedColumns ?? string.Empty);

                return new JsonResult(impact);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error analyzing index impact");
                return new JsonResult(new { error = ex.Message });
            }
        }

        public async Task<IActionResult> OnPostExportDataAsync()
        {
            try
            {
                // Reloads using the same bound filter values, so the CSV holds the rows that pass
                // the filters the page shows, across all pages.
                await LoadData();
                // LoadData catches its own errors and records them only in ErrorMessage, so this
                // check renders the page instead of returning an empty file.
                if (!string.IsNullOrEmpty(ErrorMessage))
                    return Page();

                var csv = new System.Text.StringBuilder();
                csv.AppendLine("Database,Schema,Table,Equality Columns,Inequality Columns,Included Columns,Impact Score,User Seeks,Unique Compiles,Avg Total User Cost,Last User Seek");

                foreach (var index in FilteredIndexes)
                {
                    // The invariant culture keeps decimal points as '.' so numbers do not add
                    // separators. Only the column lists are quoted, since they can hold commas.
                    csv.AppendLine(FormattableString.Invariant($"{index.DatabaseName},{index.SchemaName},{index.TableName},\"{index.EqualityColumns}\",\"{index.InequalityColumns}\",\"{index.IncludedColumns}\",{index.ImpactScore},{index.UserSeeks},{index.UniqueCompiles},{index.AvgTotalUserCost:F2},{index.LastUserSeek:yyyy-MM-dd HH:mm:ss}"));
                }

                var fileName = $"missing_indexes_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                SuccessMessage = "Missing indexes data exported successfully.";
                return File(System.Text.Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", fileName);
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to export missing indexes data: {ex.Message}";
                // Repopulates the drop-down and lists so the returned page can render alongside
                // the error.
                await LoadData();
                return Page();
            }
        }

        private async Task LoadData()
        {
            try
            {
                AvailableServers = await _multiServerService.GetServersAsync();

                // Create select list items
                var items = new List<SelectListItem>
                {
                    new()
                    {
                        // Empty value marks the placeholder entry; it is selected when no server
                        // id is bound.
                        Value = "",
                        Text = "Select Server",
                        Selected = string.IsNullOrEmpty(SelectedServerId)
                    }
                };

                items.AddRange(AvailableServers.Select(s => new SelectListItem
                {
                    Value = s.Id,
                    Text = s.Name,
                    Selected = s.Id == SelectedServerId
                }));

                ServerSelectList = new SelectList(items, "Value", "Text", SelectedServerId);

                // With no id bound and servers A and B available, A's id is used. With no servers
                // at all, the result is null and nothing is queried.
                var targetServerId = SelectedServerId ?? AvailableServers.FirstOrDefault()?.Id;
                if (!string.IsNullOrEmpty(targetServerId))
                {
                    var server = AvailableServers.FirstOrDefault(s => s.Id == targetServerId);
                    if (server != null)
                    {
                        MissingIndexes = await _indexService.GetMissingIndexSuggestionsAsync(server.ConnectionString);

                        if (MissingIndexes != null)
                        {
                            ProcessMissingIndexData();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading missing indexes data");
                ErrorMessage = $"Failed to load missing indexes data: {ex.Message}";
            }
        }

        private void ProcessMissingIndexData()
        {
            if (MissingIndexes == null) return;

            // Filter by impact score and database
            FilteredIndexes = MissingIndexes
                .Where(m => m.ImpactScore >= MinImpactScore)
                .Where(m => string.IsNullOrEmpty(DatabaseFilter) || m.DatabaseName.Contains(DatabaseFilter, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // OrderByDescending is stable, so rows with equal keys keep their order from
            // FilteredIndexes.
            var sorted = SortBy switch
            {
                "ImpactScore" => FilteredIndexes.OrderByDescending(m => m.ImpactScore),
                "UserSeeks" => FilteredIndexes.OrderByDescending(m => m.UserSeeks),
                "UniqueCompiles" => FilteredIndexes.OrderByDescending(m => m.UniqueCompiles),
                "AvgTotalUserCost" => FilteredIndexes.OrderByDescending(m => m.AvgTotalUserCost),
                "LastUserSeek" => FilteredIndexes.OrderByDescending(m => m.LastUserSeek),
                _ => FilteredIndexes.OrderByDescending(m => m.ImpactScore)
            };

            TotalCount = sorted.Count();
            // For example, 45 rows with PageSize 20 gives 2.25, rounded up to 3 pages.
            TotalPages = (int)Math.Ceiling(TotalCount / (double)PageSize);
            // With 3 pages, a requested page 7 becomes 3 and page 0 becomes 1. With 0 rows the
            // inner Max(…,1) keeps the page at 1.
            CurrentPage = Math.Max(1, Math.Min(CurrentPage, Math.Max(TotalPages, 1)));
            // On page 3 of 45 rows this skips 40 and takes the remaining 5.
            SortedIndexes = sorted
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
                .ToList();
        }
    }

    /// <summary>
    /// Body of the impact-analysis post; the empty-string defaults cover properties absent from the
    /// JSON.
    /// </summary>
    public class AnalyzeImpactRequest
    {
        public string ServerId { get; set; } = string.Empty;
        public string DatabaseName { get; set; } = string.Empty;
        public string SchemaName { get; set; } = string.Empty;
        public string TableName { get; set; } = string.Empty;
        public string EqualityColumns { get; set; } = string.Empty;
        public string InequalityColumns { get; set; } = string.Empty;
        public string IncludedColumns { get; set; } = string.Empty;
    }
}
