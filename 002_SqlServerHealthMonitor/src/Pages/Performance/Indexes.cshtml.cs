/*
 * Backs a page that lists SQL Server indexes for one chosen server, filters and sorts them,
 * exports them as CSV, and runs maintenance on a single index through a JSON handler. The GET and
 * export handlers both call LoadData, which builds the server dropdown and picks the target
 * server: the selected id, or else the first listed server. It then loads the health summary, the
 * missing-index suggestions and the filtered index list, steered by the view, fragmentation, size
 * and type properties bound from the request. The maintenance handler skips LoadData and instead
 * reloads the servers and indexes itself. Failures end up in ErrorMessage or a JSON error object
 * rather than escaping the handlers.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using System.ComponentModel.DataAnnotations;
using System.Text;
namespace SqlServerHealthMonitor.Pages.Performance
{
    public class IndexesModel : PageModel
    {
        private readonly IIndexMonitoringService _indexService;
        private readonly IMultiServerService _multiServerService;
        private readonly ILogger<IndexesModel> _logger;
        [BindProperty(SupportsGet = true)]
        public string ViewFilter { get; set; } = "all";
        public List<IndexInfo> FilteredIndexes { get; set; } = new();
        public List<QueryAnalysis.Core.Models.MissingIndexSuggestion> MissingIndexes { get; set; } = new();
        public List<SqlServerInstance> AvailableServers { get; set; } = new();
        public SelectList ServerSelectList { get; set; } = new(new List<SelectListItem>());
        public IndexesModel(
            IIndexMonitoringService indexService,
            IMultiServerService multiServerService,
            ILogger<IndexesModel> logger)
        {
            _indexService = indexService;
            _multiServerService = multiServerService;
            _logger = logger;
        }
        [BindProperty(SupportsGet = true)]
        public string? SelectedServerId { get; set; }
        [BindProperty(SupportsGet = true)]
        public double MinFragmentation { get; set; } = 0;
        [BindProperty(SupportsGet = true)]
        public double MinSizeMB { get; set; } = 0;
        [BindProperty(SupportsGet = true)]
        public string? IndexTypeFilter { get; set; }
        public IndexHealthSummary? IndexHealthSummary { get; set; }
        public string? SuccessMessage { get; set; }
        public string? ErrorMessage { get; set; }
        public async Task OnGetAsync()
        {
            await LoadData();
        }
        public async Task<IActionResult> OnPostExportIndexDataAsync()
        {
            try
            {
                await LoadData();
                // LoadData catches its own exceptions and only sets ErrorMessage, so this check
                // re-renders the page with the error instead of sending a CSV with only a header
                // row.
                if (!string.IsNullOrEmpty(ErrorMessage))
                    return Page();
                var csvData = new StringBuilder();
                csvData.AppendLine("Schema,Table,Index Name,Index Type,Fragmentation %,Size MB,Page Count,Row Count,Is Unique,Is Primary Key,Is Disabled,Key Columns,Included Columns,User Seeks,User Scans,User Lookups,User Updates,Last Used,Usage Pattern,Maintenance Action");
                foreach (var index in FilteredIndexes)
                {
                    var usage = index.UsageStats;
                    // Takes the latest of the three access times; Max over nullable DateTime skips
                    // nulls, so with no usage stats (or no recorded access) the result is null and
                    // the Last Used cell is blank.
                    var lastUsed = new[] { usage?.LastUserSeek, usage?.LastUserScan, usage?.LastUserLookup }.Max();
                    // Empty when there are no stats, "Unused" at zero reads, "Write-heavy" only
                    // when updates strictly exceed reads, otherwise "Read-heavy"; e.g. 10 reads
                    // and 25 updates is Write-heavy, 25 and 25 is Read-heavy.
                    var pattern = usage == null ? "" : usage.TotalReads == 0 ? "Unused" : usage.UserUpdates > usage.TotalReads ? "Write-heavy" : "Read-heavy";
                    // Invariant formatting keeps "." as the decimal separator whatever the server
                    // culture; only the two column lists are wrapped in quotes, and null usage
                    // counts become empty cells.
                    csvData.AppendLine(FormattableString.Invariant($"{index.SchemaName},{index.TableName},{index.IndexName},{index.IndexType},{index.FragmentationPercent:F1},{index.IndexSizeMB:F1},{index.PageCount},{index.RowCount},{index.IsUnique},{index.IsPrimaryKey},{index.IsDisabled},\"{index.KeyColumnsText}\",\"{index.IncludedColumnsText}\",{usage?.UserSeeks},{usage?.UserScans},{usage?.UserLookups},{usage?.UserUpdates},{lastUsed:yyyy-MM-dd HH:mm:ss},{pattern},{index.MaintenanceAction}"));
                }
                var fileName = $"index_analysis_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                SuccessMessage = "Index analysis exported successfully.";
                return File(Encoding.UTF8.GetBytes(csvData.ToString()), "text/csv", fileName);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Failed to export index data: " + ex.Message;
                // Reloads so the page can re-render with its dropdown and lists; ErrorMessage
                // keeps this text unless the reload itself fails and replaces it.
                await LoadData();
                return Page();
            }
        }
        // AJAX endpoint for index maintenance
        public async Task<IActionResult> OnPostExecuteMaintenanceAsync([FromBody] MaintenanceRequest request)
        {
            try
            {
                AvailableServers = await _multiServerService.GetServersAsync();
                // SelectedServerId is bound from the request outside the JSON body; unlike
                // LoadData there is no fallback to the first server, so a missing id returns
                // "Server not found".
                var server = AvailableServers.FirstOrDefault(s => s.Id == SelectedServerId);
                if (server == null)
                {
                    return new JsonResult(new { success = false, error = "Server not found" });
                }
                // The request carries no database name, so the full list is searched by exact,
                // case-sensitive schema, table and name, and the matched index supplies
                // DatabaseName; if several databases hold the same names, the first match is used.
                var indexes = await _indexService.GetAllIndexesAsync(server.ConnectionString);
                var index = indexes.FirstOrDefault(i => i.SchemaName == request.Schema && 
                                                       i.TableName == request.Table && 
                                                       i.IndexName == request.IndexName);
                if (index == null)
                {
                    return new JsonResult(new { success = false, error = "Index not found" });
                }
                var success = await _indexService.ExecuteIndexMaintenanceAsync(server.ConnectionString, index.DatabaseName,
                    index.SchemaName, index.TableName, index.IndexName, request.MaintenanceType);
                if (success)
                {
                    _logger.LogInformation("Successfully executed {MaintenanceType} on index {Schema}.{Table}.{IndexName}", 
                        request.MaintenanceType, request.Schema, request.Table, request.IndexName);
                    return new JsonResult(new { 
                        success = true, 
                        message = $"Index {request.MaintenanceType.ToLower()} completed successfully" 
                    });
                }
                else
                {
                    return new JsonResult(new { success = false, error = "Maintenance operation failed" });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing index maintenance");
                return new JsonResult(new { success = false, error = ex.Message });
            }
        }
        /// <summary>
        /// Shape of the JSON body for the maintenance handler; fields absent from the JSON stay as
        /// empty strings.
        /// </summary>
        public class MaintenanceRequest
        {
            public string Schema { get; set; } = string.Empty;
            public string Table { get; set; } = string.Empty;
            public string IndexName { get; set; } = string.Empty;
            public string MaintenanceType { get; set; } = string.Empty;
        }
        private async Task LoadData()
        {
            try
            {
                AvailableServers = await _multiServerService.GetServersAsync();
                // Create server select list with current server
                var serverListItems = new List<SelectListItem>
                {
                    new SelectListItem { Value = "", Text = "Select Server", Selected = string.IsNullOrEmpty(SelectedServerId) }
                };
                // A leading placeholder with an empty value comes first, followed by one item per
                // server.
                serverListItems.AddRange(AvailableServers.Select(s => new SelectListItem 
                { 
                    Value = s.Id, 
                    Text = s.Name, 
                    Selected = s.Id == SelectedServerId 
                }));
                ServerSelectList = new SelectList(serverListItems, "Value", "Text", SelectedServerId);
                // A null id falls back to the first server, but an empty string (the placeholder's
                // value) is not null, so no fallback happens and the empty-id check below skips
                // loading entirely.
                var targetServerId = SelectedServerId ?? AvailableServers.FirstOrDefault()?.Id;
                if (!string.IsNullOrEmpty(targetServerId))
                {
                    var targetServer = AvailableServers.FirstOrDefault(s => s.Id == targetServerId);
                    if (targetServer != null)
                    {
                        // Get index health summary
                        IndexHealthSummary = await _indexService.GetIndexHealthSummaryAsync(targetServer.ConnectionString);
                        // Get missing index suggestions
                        MissingIndexes = await _indexService.GetMissingIndexSuggestionsAsync(targetServer.ConnectionString);
                        // Load and filter indexes based on current view
                        await LoadAndFilterIndexes(targetServer.ConnectionString);
                    }
                }
            }
            catch (Exception ex)
            {
                // Anything loaded before the failure stays set; later lists keep their empty
                // defaults.
                _logger.LogError(ex, "Error loading index data for server {ServerId}", SelectedServerId);
                ErrorMessage = "Failed to load index data: " + ex.Message;
            }
        }
        private async Task LoadAndFilterIndexes(string connectionString)
        {
            // Lower-cased so the view names match regardless of case; any unrecognised value falls
            // through to the full index list.
            var viewFilter = ViewFilter.ToLower();
            // Get base index data
            List<IndexInfo> allIndexes;
            switch (viewFilter)
            {
                case "fragmented":
                    // MinFragmentation is passed to the service here and applied again in the
                    // filter below.
                    allIndexes = await _indexService.GetFragmentedIndexesAsync(connectionString, "", MinFragmentation);
                    break;
                case "unused":
                    allIndexes = await _indexService.GetUnusedIndexesAsync(connectionString);
                    break;
                case "recommendations":
                    // Filter to only show indexes with recommendations
                    allIndexes = (await _indexService.GetAllIndexesAsync(connectionString)).Where(i => i.Recommendations.Any()).ToList();
                    break;
                default:
                    allIndexes = await _indexService.GetAllIndexesAsync(connectionString);
                    break;
            }
            // Apply additional filters
            FilteredIndexes = allIndexes
                .Where(index =>
                {
                    // Example: with MinFragmentation 30 and MinSizeMB 1, an index at 45% and 0.5
                    // MB is dropped on size, while one at 45% and 2 MB is kept.
                    if (index.FragmentationPercent < MinFragmentation) return false;
                    if (index.IndexSizeMB < MinSizeMB) return false;
                    // An empty or null type filter lets every type through; a set one must match
                    // IndexType ignoring case.
                    if (!string.IsNullOrEmpty(IndexTypeFilter) &&
                        !index.IndexType.Equals(IndexTypeFilter, StringComparison.OrdinalIgnoreCase)) return false;
                    return true;
                })
                .OrderByDescending(i => i.FragmentationPercent)
                .ThenByDescending(i => i.IndexSizeMB)
                .ToList();
        }
    }
}
