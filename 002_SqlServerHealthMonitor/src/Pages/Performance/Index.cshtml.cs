/*
 * Backs a Razor page that shows SQL Server performance for one server picked from a list. A normal
 * GET only builds the server dropdown. Metrics and index health reach the browser through two JSON
 * handlers, each of which looks up the server by id and calls a monitoring service. LoadData and
 * LoadServerData fill the page's properties on the server side. They fetch health metrics, work
 * out a summary and a 0–100 score, and then load index data, which may fail without failing the
 * page. The helper methods turn scores and status text into Bootstrap CSS class names for the
 * view.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using SqlServerHealthMonitor.Services;
using SqlServerHealthMonitor.Models;
using Microsoft.Data.SqlClient;

namespace SqlServerHealthMonitor.Pages.Performance
{
    public class PerformanceIndexModel : PageModel
    {

        private readonly ISqlServerMonitoringService _monitoringService;
        private readonly IMultiServerService _multiServerService;
        private readonly IHistoricalDataService _historicalDataService;
        private readonly IIndexMonitoringService _indexService;
        private readonly ILogger<PerformanceIndexModel> _logger;

        /// <summary>
        /// State read by the Razor view. Each property starts as an empty object or a text value,
        /// so the view can render before any data loads and when a load fails.
        /// </summary>
        public PerformanceSummary Summary { get; set; } = new PerformanceSummary();
        public List<IndexMaintenanceHistory> RecentIndexMaintenance { get; set; } = new List<IndexMaintenanceHistory>();
        public List<SqlServerInstance> AvailableServers { get; set; } = new List<SqlServerInstance>();
        public SelectList ServerSelectList { get; set; } = new SelectList(new List<SelectListItem>());
        /// <summary>
        /// Holds "Unknown", "No server selected", "Error" or the selected server's Status as text.
        /// GetServerStatusClass turns this value into a CSS class.
        /// </summary>
        public string ServerStatus { get; set; } = "Unknown";

        public PerformanceIndexModel(
            ISqlServerMonitoringService monitoringService,
            IMultiServerService multiServerService,
            IHistoricalDataService historicalDataService,
            IIndexMonitoringService indexService,
            ILogger<PerformanceIndexModel> logger)
        {
            _monitoringService = monitoringService;
            _multiServerService = multiServerService;
            _historicalDataService = historicalDataService;
            _indexService = indexService;
            _logger = logger;
        }

        /// <summary>
        /// SupportsGet lets the id bind from the query string on GET requests, not only on POST.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? SelectedServerId { get; set; }

        public DatabaseHealthMetrics? HealthMetrics { get; set; }

        // Index health summary
        public IndexHealthSummary? IndexSummary { get; set; }

        /// <summary>
        /// Builds only the server list and status. Metrics and index data are not loaded here; the
        /// page's JSON handlers supply them.
        /// </summary>
        public async Task OnGetAsync()
        {
            await LoadServerListAsync();
        }

        // AJAX endpoint for metrics
        public async Task<IActionResult> OnGetMetricsAsync(string selectedServerId)
        {
            try
            {
                // An empty or unknown id both give null, so the client gets the same "Server not
                // found" message for either.
                var server = await ResolveServerAsync(selectedServerId);
                if (server == null)
                {
                    return new JsonResult(new { error = "Server not found" });
                }

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var metrics = await _monitoringService.GetHealthMetricsAsync(server.ConnectionString, true, false);
                
                // This summary has no PerformanceScore, because BuildPerformanceSummary does not
                // compute one. Only its counts and average are sent.
                var summary = BuildPerformanceSummary(metrics);

                return new JsonResult(new
                {
                    cpuPercent = (double)metrics.CpuUsagePercent,
                    memoryMB = (long)metrics.MemoryUsageMB,
                    connections = metrics.ActiveConnections,
                    blockedProcesses = metrics.BlockedProcesses,
                    lastUpdated = metrics.LastUpdated,
                    slowQueriesCount = summary.TotalSlowQueries,
                    highCpuQueries = summary.HighCpuQueries,
                    avgQueryDurationMs = summary.AverageQueryDuration,
                    waitStats = metrics.WaitStats?.Take(3).Select(w => new 
                    { 
                        waitType = w.WaitType, 
                        waitTimeMs = (double)w.WaitTimeMs, 
                        waitingTasks = (long)w.WaitingTasksCount 
                    })
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading metrics for server {ServerId}", selectedServerId);
                return new JsonResult(new { error = ex.Message });
            }
        }

        // AJAX endpoint for index health
        public async Task<IActionResult> OnGetIndexHealthAsync(string selectedServerId)
        {
            try
            {
                var server = await ResolveServerAsync(selectedServerId);
                if (server == null)
                {
                    return new JsonResult(new { error = "Server not found" });
                }

                var indexSummary = await _indexService.GetIndexHealthSummaryAsync(server.ConnectionString);

                return new JsonResult(new
                {
                    totalIndexes = indexSummary.TotalIndexes,
                    healthScore = indexSummary.OverallHealthScore,
                    unusedIndexes = indexSummary.UnusedIndexes,
                    missingIndexes = indexSummary.MissingIndexes,
                    disabledIndexes = indexSummary.DisabledIndexes
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading index health for server {ServerId}", selectedServerId);
                return new JsonResult(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Returns null for a null or empty id without calling the service. Otherwise it fetches
        /// the full server list on every call and returns the first server whose Id equals the
        /// given id exactly, in a case-sensitive ordinal comparison.
        /// </summary>
        private async Task<SqlServerInstance?> ResolveServerAsync(string? serverId)
        {
            if (string.IsNullOrEmpty(serverId))
            {
                return null;
            }

            var servers = await _multiServerService.GetServersAsync();
            return servers.FirstOrDefault(s => s.Id == serverId);
        }

        private async Task LoadServerListAsync()
        {
            try
            {
                AvailableServers = await _multiServerService.GetServersAsync();

                // The first entry has an empty value so the dropdown can show "Select Server". It
                // is marked selected only when no id is bound.
                var items = new List<SelectListItem>
                {
                    new SelectListItem
                    {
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

                // Passing SelectedServerId as the selected value lets SelectList mark the matching
                // item, alongside the Selected flags set on each item.
                ServerSelectList = new SelectList(items, "Value", "Text", SelectedServerId);

                if (!string.IsNullOrEmpty(SelectedServerId))
                {
                    var server = AvailableServers.FirstOrDefault(s => s.Id == SelectedServerId);
                    // An id that matches no server leaves the status as "Unknown", not an error.
                    ServerStatus = server?.Status.ToString() ?? "Unknown";
                }
                else
                {
                    ServerStatus = "No server selected";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading server list");
                // On failure AvailableServers keeps its previous value, an empty list on a fresh
                // request, and the dropdown shows a single disabled-looking placeholder entry.
                ModelState.AddModelError("", $"Failed to load server list: {ex.Message}");
                
                ServerSelectList = new SelectList(new[]
                {
                    new SelectListItem { Value = "", Text = "Error loading servers" }
                }, "Value", "Text");
            }
        }

        /// <summary>
        /// Counts slow queries with a CPU average above 500 ms, logical reads above 100000, or a
        /// last run within the past hour. For example, three queries averaging 200, 800 and 1400 ms
        /// give AverageQueryDuration 800. An empty list gives 0 rather than letting Average throw.
        /// </summary>
        private PerformanceSummary BuildPerformanceSummary(DatabaseHealthMetrics metrics)
        {
            return new PerformanceSummary
            {
                TotalSlowQueries = metrics.SlowQueries.Count,
                HighCpuQueries = metrics.SlowQueries.Count(q => q.AvgCpuTimeMs > 500),
                HighIoQueries = metrics.SlowQueries.Count(q => q.AvgLogicalReads > 100000),
                RecentQueries = metrics.SlowQueries.Count(q => q.LastExecuted > DateTime.UtcNow.AddHours(-1)),
                AverageQueryDuration = metrics.SlowQueries.Any() 
                    ? metrics.SlowQueries.Average(q => q.AvgDurationMs) 
                    : 0
            };
        }

        /// <summary>
        /// Runs the full server-side load in order: server list, dropdown, selection check, then
        /// per-server data. Each early return leaves the page with whatever properties were already
        /// set.
        /// </summary>
        private async Task LoadData()
        {
            try
            {
                _logger.LogDebug("Starting LoadData - SelectedServerId: '{SelectedServerId}'", SelectedServerId);
                
                // Load available servers first
                AvailableServers = await _multiServerService.GetServersAsync();
                _logger.LogDebug("Loaded {ServerCount} servers", AvailableServers.Count);

                // Build server selection dropdown data
                if (!AvailableServers.Any())
                {
                    _logger.LogWarning("No servers available");
                    ServerSelectList = new SelectList(new[] 
                    { 
                        new SelectListItem { Value = "", Text = "No servers available" } 
                    }, "Value", "Text");
                    return;
                }

                // Create select list items
                var selectListItems = new List<SelectListItem>
                {
                    new SelectListItem { Value = "", Text = "Select Server", Selected = string.IsNullOrEmpty(SelectedServerId) }
                };
                
                selectListItems.AddRange(AvailableServers.Select(s => new SelectListItem 
                { 
                    Value = s.Id, 
                    Text = s.Name, 
                    Selected = s.Id == SelectedServerId
                }));

                ServerSelectList = new SelectList(selectListItems, "Value", "Text", SelectedServerId);

                // Only load detailed data if a server is selected
                if (string.IsNullOrEmpty(SelectedServerId))
                {
                    _logger.LogDebug("No server selected - skipping data load");
                    HealthMetrics = null;
                    Summary = new PerformanceSummary();
                    IndexSummary = null;
                    RecentIndexMaintenance = new List<IndexMaintenanceHistory>();
                    ServerStatus = "No server selected";
                    return;
                }

                // Find the selected server
                var targetServer = AvailableServers.FirstOrDefault(s => s.Id == SelectedServerId);
                    
                // An unknown id adds a page error and returns. The dropdown built above is kept
                // and the data properties are left unchanged.
                if (targetServer == null)
                {
                    _logger.LogWarning("Server with ID '{SelectedServerId}' not found", SelectedServerId);
                    ModelState.AddModelError("", $"Server '{SelectedServerId}' not found.");
                    return;
                }

                _logger.LogInformation("Loading data for server: {ServerName} (ID: {ServerId})", targetServer.Name, targetServer.Id);

                // Load data from the selected server
                await LoadServerData(targetServer);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Critical error in LoadData for SelectedServerId: '{SelectedServerId}'", SelectedServerId);
                ModelState.AddModelError("", $"Failed to load performance data: {ex.Message}");
                
                HealthMetrics = null;
                Summary = new PerformanceSummary();
                ServerStatus = "Error";
                
                // The dropdown is replaced only if it is missing or empty, so a list built before
                // the failure stays usable.
                if (ServerSelectList == null || !ServerSelectList.Any())
                {
                    ServerSelectList = new SelectList(new[] 
                    { 
                        new SelectListItem { Value = "", Text = "Error loading servers" } 
                    }, "Value", "Text");
                }
            }
        }

        private async Task LoadServerData(SqlServerInstance targetServer)
        {
            // The elapsed time in the log messages includes the connection test as well as the
            // metrics call.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            
            try
            {
                _logger.LogDebug("Loading health metrics for server: {ServerName}", targetServer.Name);
                
                // Test connection first
                using (var testConnection = new SqlConnection(targetServer.ConnectionString))
                {
                    // Opening and disposing a connection first makes an unreachable server throw
                    // here, in the catch below, before the monitoring service is called.
                    await testConnection.OpenAsync();
                    _logger.LogDebug("Connection test successful for {ServerName}", targetServer.Name);
                }
                
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                
                // Get health metrics
                HealthMetrics = await _monitoringService.GetHealthMetricsAsync(targetServer.ConnectionString, true, false);
                ServerStatus = targetServer.Status.ToString();
                
                _logger.LogDebug("Health metrics loaded in {ElapsedMs}ms", stopwatch.ElapsedMilliseconds);
                
                // Calculate performance summary
                CalculatePerformanceSummary();
                
                // Load index data safely
                await LoadIndexHealthDataSafe(targetServer);
                
                _logger.LogInformation("Successfully loaded all data for server {ServerName} in {ElapsedMs}ms", 
                    targetServer.Name, stopwatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                _logger.LogError(ex, "Error loading data for server {ServerName} after {ElapsedMs}ms", 
                    targetServer.Name, stopwatch.ElapsedMilliseconds);
                
                // Failure resets the status, metrics and summary. It records the message as a
                // page-level model error for the view to show.
                ServerStatus = "Error";
                HealthMetrics = null;
                Summary = new PerformanceSummary();
                
                // Don't silently continue - let user know there was an issue
                ModelState.AddModelError("", $"Failed to load data from server '{targetServer.Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Any failure here sets only the two index properties to empty values. Metrics, summary
        /// and status already set by LoadServerData stay as they were.
        /// </summary>
        private async Task LoadIndexHealthDataSafe(SqlServerInstance targetServer)
        {
            try
            {
                _logger.LogDebug("Loading index health data for server: {ServerName}", targetServer.Name);
                
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                
                IndexSummary = await _indexService.GetIndexHealthSummaryAsync(targetServer.ConnectionString);
                // The maintenance list is built here only after the index summary call succeeds.
                // If that call throws, the catch below supplies an empty list.
                RecentIndexMaintenance = await GetRecentMaintenanceHistory(targetServer.Id);
                
                _logger.LogDebug("Index health data loaded successfully");
            }
            catch (Exception ex)
            {
                // Don't fail the entire page if index data fails to load
                _logger.LogWarning(ex, "Could not load index data for server {ServerName} - continuing without it", targetServer.Name);
                IndexSummary = null;
                RecentIndexMaintenance = new List<IndexMaintenanceHistory>();
            }
        }

        /// <summary>
        /// Checks the thresholds from highest to lowest, so the first match wins: 95 gives
        /// bg-danger, 80 gives bg-warning, 65 gives bg-info, and 40 gives bg-success.
        /// </summary>
        public string GetMemoryProgressBarClass(double memoryPercent)
        {
            return memoryPercent switch
            {
                >= 90 => "bg-danger",
                >= 75 => "bg-warning", 
                >= 60 => "bg-info",
                _ => "bg-success"
            };
        }

        /// <summary>
        /// Returns two fixed records tagged with the given server id. Their start times are set
        /// relative to the current UTC time, and each end time is the start plus the stated
        /// duration.
        /// </summary>
        private async Task<List<IndexMaintenanceHistory>> GetRecentMaintenanceHistory(string serverId)
        {
            // This would typically load from your database
            // For demonstration, returning dummy data
            return new List<IndexMaintenanceHistory>
            {
                new IndexMaintenanceHistory
                {
                    ServerId = serverId,
                    DatabaseName = "ProductionDB",
                    SchemaName = "dbo",
                    TableName = "Orders",
                    IndexName = "IX_Orders_CustomerId",
                    MaintenanceType = "REBUILD",
                    StartTime = DateTime.UtcNow.AddHours(-2),
                    EndTime = DateTime.UtcNow.AddHours(-2).AddMinutes(5),
                    DurationSeconds = 300,
                    FragmentationBefore = 45.2,
                    FragmentationAfter = 2.1,
                    Status = "SUCCESS",
                    IsAutomated = true,
                    InitiatedBy = "System"
                },
                new IndexMaintenanceHistory
                {
                    ServerId = serverId,
                    DatabaseName = "ProductionDB",
                    SchemaName = "dbo",
                    TableName = "Products",
                    IndexName = "IX_Products_CategoryId",
                    MaintenanceType = "REORGANIZE",
                    StartTime = DateTime.UtcNow.AddHours(-6),
                    EndTime = DateTime.UtcNow.AddHours(-6).AddMinutes(2),
                    DurationSeconds = 120,
                    FragmentationBefore = 25.8,
                    FragmentationAfter = 8.3,
                    Status = "SUCCESS",
                    IsAutomated = false,
                    InitiatedBy = "DBA"
                }
            };
        }

        /// <summary>
        /// Does nothing when no metrics are loaded, which leaves the earlier Summary in place.
        /// Unlike BuildPerformanceSummary, it also sets PerformanceScore.
        /// </summary>
        private void CalculatePerformanceSummary()
        {
            if (HealthMetrics == null) return;

            Summary = new PerformanceSummary
            {
                TotalSlowQueries = HealthMetrics.SlowQueries.Count,
                HighCpuQueries = HealthMetrics.SlowQueries.Count(q => q.AvgCpuTimeMs > 500),
                HighIoQueries = HealthMetrics.SlowQueries.Count(q => q.AvgLogicalReads > 100000),
                RecentQueries = HealthMetrics.SlowQueries.Count(q => q.LastExecuted > DateTime.UtcNow.AddHours(-1)),
                AverageQueryDuration = HealthMetrics.SlowQueries.Any() 
                    ? HealthMetrics.SlowQueries.Average(q => q.AvgDurationMs) 
                    : 0,
                PerformanceScore = CalculatePerformanceScore()
            };
        }

        /// <summary>
        /// Starts at 100 and subtracts capped penalties. CPU costs 20 above 90% or 10 above 80%.
        /// Each blocked process costs 5, up to 15. Each query averaging over 1000 ms costs 3, up to
        /// 15. Index fragmentation and unused indexes cost up to 20. For example, 85% CPU, 2
        /// blocked processes and 6 slow queries cost 10, 10 and 15 points.
        /// </summary>
        private int CalculatePerformanceScore()
        {
            if (HealthMetrics == null) return 0;

            var score = 100;
            
            // CPU penalty
            if (HealthMetrics.CpuUsagePercent > 90) score -= 20;
            else if (HealthMetrics.CpuUsagePercent > 80) score -= 10;

            // Blocked processes penalty
            score -= Math.Min(HealthMetrics.BlockedProcesses * 5, 15);

            // Slow queries penalty
            var criticalQueries = HealthMetrics.SlowQueries.Count(q => q.AvgDurationMs > 1000);
            score -= Math.Min(criticalQueries * 3, 15);

            // Index health penalty (if index summary is available)
            if (IndexSummary != null)
            {
                var indexPenalty = 0;
                if (IndexSummary.TotalIndexes > 0)
                {
                    // Casting to double keeps the ratios fractional instead of using integer
                    // division. The TotalIndexes > 0 check above avoids dividing by zero.
                    var fragmentationRatio = (double)IndexSummary.FragmentedIndexes / IndexSummary.TotalIndexes;
                    var unusedRatio = (double)IndexSummary.UnusedIndexes / IndexSummary.TotalIndexes;
                    
                    // The cast truncates the sum. For example, 40 fragmented and 20 unused out of
                    // 200 indexes give 0.2×15 + 0.1×10 = 4, so the earlier example ends at
                    // 100−10−10−15−4 = 61.
                    indexPenalty = (int)(fragmentationRatio * 15 + unusedRatio * 10);
                }
                score -= Math.Min(indexPenalty, 20);
            }

            // Clamps the result to the range 0–100. With every penalty at its cap the score would
            // be 30, so the lower bound is not reached by the shown penalties.
            return Math.Max(0, Math.Min(100, score));
        }

        /// <summary>
        /// Checks the thresholds in descending order. A score of 61 falls to bg-danger, and a score
        /// below 50 gets bg-dark.
        /// </summary>
        public string GetPerformanceScoreBadgeClass()
        {
            return Summary.PerformanceScore switch
            {
                >= 90 => "bg-success",
                >= 70 => "bg-warning",
                >= 50 => "bg-danger",
                _ => "bg-dark"
            };
        }

        /// <summary>
        /// Lower-casing lets a Status value such as "Online" match. "Unknown", "Error" and "No
        /// server selected" all fall through to "light".
        /// </summary>
        public string GetServerStatusClass()
        {
            return ServerStatus.ToLower() switch
            {
                "online" => "success",
                "warning" => "warning",
                "critical" => "danger",
                "offline" => "secondary",
                _ => "light"
            };
        }
    }
}
