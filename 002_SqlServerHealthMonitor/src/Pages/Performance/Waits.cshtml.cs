/*
 * Serves a SQL Server wait-statistics page. The plain GET only fills the server dropdown, while
 * named GET handlers return JSON for cumulative waits, a sampled delta and the tasks waiting now,
 * and a POST handler downloads the cumulative view as CSV. Each data handler first resolves the
 * server id against the multi-server service's list, then pulls data through the monitoring
 * service using that server's connection string. Cumulative and delta results pass through the
 * shared suppress filter and BuildWaitsResponse, which reads the query-bound TopCount, SortBy and
 * MinWaitTime, so those values must arrive with the same request.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Performance
{
    public class WaitsModel : PageModel
    {
        private readonly ISqlServerMonitoringService _monitoringService;
        private readonly IMultiServerService _multiServerService;
        private readonly IHistoricalDataService _historicalDataService;

        /// <summary>
        /// Number of rows returned or exported after sorting. Take with zero or a negative value
        /// yields no rows, while totals and categories still cover the whole filtered set.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int TopCount { get; set; } = 10;

        /// <summary>
        /// Matched exactly and case-sensitively against WaitCount and AvgWait in both the JSON and
        /// CSV paths.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string SortBy { get; set; } = "WaitTime";

        /// <summary>
        /// Compared with WaitTimeMs using &gt;=, so an entry equal to the threshold is kept. It is
        /// applied before totals, so percentages are shares of the surviving waits only.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public double MinWaitTime { get; set; } = 100;

        public List<WaitStatistic> FilteredWaitStats { get; set; } = new();
        public List<WaitStatistic> SortedWaitStats { get; set; } = new();
        public Dictionary<string, int> WaitCategories { get; set; } = new();
        public List<HistoricalWaitData> HistoricalWaitData { get; set; } = new();
        public List<SqlServerInstance> AvailableServers { get; set; } = new();
        public SelectList ServerSelectList { get; set; } = new SelectList(new List<SelectListItem>());

        public WaitsModel(
            ISqlServerMonitoringService monitoringService,
            IMultiServerService multiServerService,
            IHistoricalDataService historicalDataService)
        {
            _monitoringService = monitoringService;
            _multiServerService = multiServerService;
            _historicalDataService = historicalDataService;
        }

        [BindProperty(SupportsGet = true)]
        public string? SelectedServerId { get; set; }

        public DatabaseHealthMetrics? HealthMetrics { get; set; }
        public string? SuccessMessage { get; set; }
        public string? ErrorMessage { get; set; }

        public async Task OnGetAsync()
        {
            await LoadServerListAsync();
        }

        /// <summary>
        /// Handler for ?handler=WaitsCumulative. It reads the wait statistics carried in the full
        /// health metrics, asking for slow queries and skipping fragmentation. A null metrics
        /// object or null WaitStats list becomes an empty list, which yields zero totals and an
        /// empty item list.
        /// </summary>
        public async Task<IActionResult> OnGetWaitsCumulativeAsync(
            string selectedServerId,
            bool excludeIdleWaits = true,
            string[]? suppress = null)
        {
            try
            {
                // An empty id returns null without querying the server list, so it gets the same
                // "Server not found" payload as an unknown id.
                var server = await ResolveServerAsync(selectedServerId);
                if (server == null) return new JsonResult(new { error = "Server not found" });

                var metrics = await _monitoringService.GetHealthMetricsAsync(
                    server.ConnectionString, includeSlowQueries: true, includeFragmentation: false);

                var stats = (metrics?.WaitStats ?? new List<WaitStatistic>()).AsEnumerable();

                // Idle waits are filtered here in the page, whereas the delta handler passes the
                // flag to the service. Both handlers then apply the user's suppress list.
                if (excludeIdleWaits)
                    stats = stats.Where(w => !IdleWaitTypes.All.Contains(w.WaitType));

                stats = ApplyUserSuppressList(stats, suppress);

                return BuildWaitsResponse(stats.ToList(), mode: "cumulative");
            }
            catch (Exception ex)
            {
                // Errors come back as an ordinary JsonResult with an error property rather than an
                // HTTP error status, so client code must test for that property.
                return new JsonResult(new { error = ex.Message });
            }
        }

        public async Task<IActionResult> OnGetWaitsDeltaAsync(
            string selectedServerId,
            int sampleSeconds = 10,
            bool excludeIdleWaits = true,
            string[]? suppress = null)
        {
            try
            {
                var server = await ResolveServerAsync(selectedServerId);
                if (server == null) return new JsonResult(new { error = "Server not found" });

                // sampleSeconds goes to the service and is echoed in the response. Cumulative
                // responses carry null in that field instead.
                var delta = await _monitoringService.GetWaitStatsDeltaAsync(
                    server.ConnectionString, sampleSeconds, excludeIdleWaits: excludeIdleWaits);

                var filtered = ApplyUserSuppressList(delta, suppress).ToList();
                return BuildWaitsResponse(filtered, mode: "delta", sampleSeconds: sampleSeconds);
            }
            catch (Exception ex)
            {
                return new JsonResult(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Handler for ?handler=WaitingTasks. It ignores MinWaitTime, SortBy and TopCount. Every
        /// task the service returns, minus suppressed wait types, is sent in the service's order.
        /// </summary>
        public async Task<IActionResult> OnGetWaitingTasksAsync(
            string selectedServerId,
            bool excludeIdleWaits = true,
            string[]? suppress = null)
        {
            try
            {
                var server = await ResolveServerAsync(selectedServerId);
                if (server == null) return new JsonResult(new { error = "Server not found" });

                var tasks = await _monitoringService.GetCurrentlyWaitingTasksAsync(
                    server.ConnectionString, excludeIdleWaits);

                if (suppress != null && suppress.Length > 0)
                {
                    // Case-insensitive set, so suppress=writelog also hides WRITELOG, and
                    // duplicate entries collapse.
                    var hs = new HashSet<string>(suppress, StringComparer.OrdinalIgnoreCase);
                    tasks = tasks.Where(t => !hs.Contains(t.WaitType)).ToList();
                }

                // Query text is flattened to one line and capped at 500 characters plus an
                // ellipsis. The category uses the same rules as the wait-stat responses.
                return new JsonResult(new
                {
                    items = tasks.Select(t => new
                    {
                        t.SessionId,
                        t.BlockingSessionId,
                        t.WaitType,
                        t.WaitDurationMs,
                        t.ResourceDescription,
                        t.HostName,
                        t.LoginName,
                        t.DatabaseName,
                        queryText = TruncateQuery(t.QueryText, 500),
                        waitCategory = GetWaitCategory(t.WaitType)
                    })
                });
            }
            catch (Exception ex)
            {
                return new JsonResult(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Returns the input untouched when nothing is suppressed. Otherwise the filter stays lazy
        /// and runs only when the caller calls ToList.
        /// </summary>
        private static IEnumerable<WaitStatistic> ApplyUserSuppressList(
            IEnumerable<WaitStatistic> stats, string[]? suppress)
        {
            if (suppress == null || suppress.Length == 0) return stats;
            var hs = new HashSet<string>(suppress, StringComparer.OrdinalIgnoreCase);
            return stats.Where(w => !hs.Contains(w.WaitType));
        }

        /// <summary>
        /// Builds the JSON shared by cumulative and delta modes. Example: with MinWaitTime 100,
        /// entries of 5000, 3000, 2000 and 50 ms keep the first three, for a total of 10000 ms. The
        /// 3000 ms wait then reports percentageOfTotal 30, and with 20 waiting tasks its avgWaitMs
        /// is 150.
        /// </summary>
        private IActionResult BuildWaitsResponse(
            List<WaitStatistic> stats,
            string mode,
            int? sampleSeconds = null)
        {
            var filtered = stats.Where(w => w.WaitTimeMs >= MinWaitTime).ToList();

            // Unrecognised SortBy values sort by total wait time. This only sets the order for
            // TopCount; topWait and the categories ignore it.
            List<WaitStatistic> sorted = SortBy switch
            {
                "WaitCount" => filtered.OrderByDescending(w => w.WaitingTasksCount).ToList(),
                "AvgWait"   => filtered.OrderByDescending(w => w.WaitingTasksCount > 0 ? w.WaitTimeMs / w.WaitingTasksCount : 0).ToList(),
                _           => filtered.OrderByDescending(w => w.WaitTimeMs).ToList(),
            };

            // Totals cover every filtered entry, not just the TopCount slice, so item percentages
            // need not add up to 100.
            var totalWaitTime = filtered.Sum(w => w.WaitTimeMs);
            // Feeds signalWaitRatio. For example, 1500 ms of signal wait out of a 10000 ms total
            // gives 15.
            var totalSignalMs = filtered.Sum(w => w.SignalWaitTimeMs);

            // Groups every filtered entry by GetWaitCategory and orders the groups by summed wait
            // time, largest first.
            var categories = filtered
                .GroupBy(w => GetWaitCategory(w.WaitType))
                .Select(g => new { category = g.Key, waitTimeMs = g.Sum(x => x.WaitTimeMs), count = g.Count() })
                .OrderByDescending(c => c.waitTimeMs)
                .ToList();

            var topWaits = sorted.Take(TopCount).Select(w =>
            {
                // Both guards return 0.0 when the divisor is zero, whether that is an empty total
                // or an entry with no waiting tasks.
                var pct = totalWaitTime > 0 ? (w.WaitTimeMs / totalWaitTime * 100) : 0.0;
                var avgWaitMs = w.WaitingTasksCount > 0 ? (w.WaitTimeMs / w.WaitingTasksCount) : 0.0;
                return new
                {
                    waitType = w.WaitType,
                    category = GetWaitCategory(w.WaitType),
                    waitTimeMs = w.WaitTimeMs,
                    waitingTasksCount = w.WaitingTasksCount,
                    avgWaitMs = avgWaitMs,
                    maxWaitMs = w.MaxWaitTimeMs,
                    signalWaitMs = w.SignalWaitTimeMs,
                    percentageOfTotal = pct,
                    severity = GetWaitSeverity(w.WaitType, pct),
                    description = GetWaitDescription(w.WaitType)
                };
            }).ToList();

            // topWait is null when nothing passes MinWaitTime.
            return new JsonResult(new
            {
                mode,
                sampleSeconds,
                totalWaitTypes = filtered.Count,
                totalWaitTimeMs = totalWaitTime,
                signalWaitRatio = totalWaitTime > 0 ? (totalSignalMs / totalWaitTime * 100) : 0.0,
                topWait = filtered.OrderByDescending(w => w.WaitTimeMs).FirstOrDefault()?.WaitType,
                items = topWaits,
                categories
            });
        }

        /// <summary>
        /// CR and LF are each replaced by a space, so CRLF becomes two spaces, before trimming. The
        /// length check runs on this flattened text, and a cut result is max characters plus one
        /// ellipsis character.
        /// </summary>
        private static string TruncateQuery(string? text, int max)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            text = text.Replace("\r", " ").Replace("\n", " ").Trim();
            return text.Length > max ? text[..max] + "…" : text;
        }

        /// <summary>
        /// Fetches the whole server list on every call and matches Id with case-sensitive string
        /// equality. The first match wins.
        /// </summary>
        private async Task<SqlServerInstance?> ResolveServerAsync(string? serverId)
        {
            if (string.IsNullOrEmpty(serverId)) return null;
            var servers = await _multiServerService.GetServersAsync();
            return servers.FirstOrDefault(s => s.Id == serverId);
        }

        /// <summary>
        /// The first dropdown entry has an empty value, which ResolveServerAsync treats as no
        /// server.
        /// </summary>
        private async Task LoadServerListAsync()
        {
            try
            {
                AvailableServers = await _multiServerService.GetServersAsync();
                var items = new List<SelectListItem>
                {
                    new SelectListItem { Value = "", Text = "Select Server", Selected = string.IsNullOrEmpty(SelectedServerId) }
                };
                items.AddRange(AvailableServers.Select(s => new SelectListItem
                {
                    Value = s.Id,
                    Text = s.Name,
                    Selected = s.Id == SelectedServerId
                }));
                // Passing SelectedServerId as the selected value lets the dropdown show the server
                // bound from the request.
                ServerSelectList = new SelectList(items, "Value", "Text", SelectedServerId);
            }
            catch (Exception ex)
            {
                // On failure the list properties keep their earlier values, which are empty on a
                // fresh request, and the page shows the message instead of throwing.
                ErrorMessage = "Failed to load server list: " + ex.Message;
            }
        }

        /// <summary>
        /// Uses the bound TopCount, SortBy, MinWaitTime and SelectedServerId and repeats the
        /// cumulative pipeline inline, without a suppress list. The server list is loaded first so
        /// that returning Page() after a missing server or an error still renders the dropdown.
        /// </summary>
        public async Task<IActionResult> OnPostExportWaitStatsAsync(bool excludeIdleWaits = true)
        {
            try
            {
                await LoadServerListAsync();
                var server = await ResolveServerAsync(SelectedServerId ?? string.Empty);
                if (server == null) { ErrorMessage = "Select a server first."; return Page(); }

                var metrics = await _monitoringService.GetHealthMetricsAsync(
                    server.ConnectionString, includeSlowQueries: true, includeFragmentation: false);

                var stats = (metrics?.WaitStats ?? new List<WaitStatistic>()).AsEnumerable();
                if (excludeIdleWaits)
                    stats = stats.Where(w => !IdleWaitTypes.All.Contains(w.WaitType));

                // Filtering, sorting and percentage maths mirror BuildWaitsResponse. A change to
                // one has to be matched in the other, or the CSV and JSON views will disagree.
                var filtered = stats.Where(w => w.WaitTimeMs >= MinWaitTime).ToList();
                List<WaitStatistic> sorted = SortBy switch
                {
                    "WaitCount" => filtered.OrderByDescending(w => w.WaitingTasksCount).ToList(),
                    "AvgWait"   => filtered.OrderByDescending(w => w.WaitingTasksCount > 0 ? w.WaitTimeMs / w.WaitingTasksCount : 0).ToList(),
                    _           => filtered.OrderByDescending(w => w.WaitTimeMs).ToList()
                };

                var totalWaitTime = filtered.Sum(w => w.WaitTimeMs);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Wait Type,Category,Wait Time (ms),Wait Count,Avg Wait Time (ms),Percentage of Total,Severity,Description");
                foreach (var w in sorted.Take(TopCount))
                {
                    var pct = totalWaitTime > 0 ? (w.WaitTimeMs / totalWaitTime * 100) : 0.0;
                    var avgWaitMs = w.WaitingTasksCount > 0 ? (w.WaitTimeMs / w.WaitingTasksCount) : 0.0;
                    // Invariant formatting keeps "." as the decimal separator, so numbers never
                    // add commas to the columns. Only the description is quoted, and the
                    // percentage has one decimal and a % sign.
                    sb.AppendLine(FormattableString.Invariant($"{w.WaitType},{GetWaitCategory(w.WaitType)},{w.WaitTimeMs:F2},{w.WaitingTasksCount},{avgWaitMs:F2},{pct:F1}%,{GetWaitSeverity(w.WaitType, pct)},\"{GetWaitDescription(w.WaitType)}\""));
                }

                // The timestamp uses the server's local clock.
                var fileName = $"wait_statistics_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                // Encoding.UTF8.GetBytes emits no byte-order mark.
                return File(System.Text.Encoding.UTF8.GetBytes(sb.ToString()), "text/csv", fileName);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Failed to export wait statistics: " + ex.Message;
                return Page();
            }
        }

        /// <summary>
        /// Rules are checked top to bottom and the first match wins, all case-sensitive. For
        /// example, WRITELOG and LOGMGR_QUEUE are Logging because they contain LOG,
        /// RESOURCE_SEMAPHORE is Memory and BROKER_TO_FLUSH is External. SOS_SCHEDULER_YIELD and
        /// CMEMTHREAD match no rule and fall to Other.
        /// </summary>
        private static string GetWaitCategory(string waitType)
        {
            return waitType switch
            {
                var wt when wt.StartsWith("LCK_")               => "Locking",
                var wt when wt.Contains("PAGEIOLATCH")          => "I/O",
                var wt when wt.Contains("PAGELATCH")            => "Latching",
                var wt when wt.Contains("CXPACKET") || wt.Contains("CXCONSUMER") => "Parallelism",
                var wt when wt.Contains("NETWORK") || wt.Contains("ASYNC_NETWORK") => "Network",
                var wt when wt.Contains("LOG") || wt.Contains("WRITELOG") => "Logging",
                var wt when wt.Contains("RESOURCE") || wt.Contains("MEMORY") => "Memory",
                var wt when wt.Contains("THREADPOOL") || wt.Contains("WORKER") => "Threading",
                var wt when wt.Contains("BACKUP")               => "Backup",
                var wt when wt.Contains("OLEDB") || wt.Contains("BROKER") => "External",
                _ => "Other"
            };
        }

        /// <summary>
        /// Looks up a fixed set of wait types by exact, case-sensitive match. Any other name,
        /// including other LCK_M_ variants, gets the generic text.
        /// </summary>
        private static string GetWaitDescription(string waitType)
        {
            return waitType switch
            {
                "CXPACKET"              => "Parallel query coordination waits - consider MAXDOP settings",
                "LCK_M_S"               => "Shared lock waits - lock contention on resources",
                "LCK_M_X"               => "Exclusive lock waits - blocking transactions detected",
                "PAGEIOLATCH_SH"        => "Page I/O latch waits (shared) - disk I/O bottleneck",
                "PAGEIOLATCH_EX"        => "Page I/O latch waits (exclusive) - disk I/O bottleneck",
                "WRITELOG"              => "Transaction log write waits - log disk performance issue",
                "LOGMGR_QUEUE"          => "Log manager queue waits - log processing delay",
                "ASYNC_NETWORK_IO"      => "Network I/O waits - client or network delay",
                "OLEDB"                 => "OLE DB provider waits - external data source delay",
                "RESOURCE_SEMAPHORE"    => "Memory grant waits - insufficient memory for queries",
                "THREADPOOL"            => "Worker thread shortage - high concurrent workload",
                "SOS_SCHEDULER_YIELD"  => "CPU pressure - high CPU utilization",
                "PAGELATCH_SH"          => "Page latch waits (shared) - buffer pool contention",
                "PAGELATCH_EX"          => "Page latch waits (exclusive) - buffer pool contention",
                "IO_COMPLETION"         => "I/O completion waits - storage subsystem delay",
                "BACKUPIO"              => "Backup I/O waits - backup operation in progress",
                "BROKER_TO_FLUSH"       => "Service Broker message flush waits",
                "CHECKPOINT_QUEUE"      => "Checkpoint operation waits",
                "CMEMTHREAD"            => "Memory object waits - memory allocation delay",
                "DBMIRROR_EVENTS_QUEUE" => "Database mirroring event waits",
                _ => "SQL Server internal wait event - monitor if persistent"
            };
        }

        /// <summary>
        /// Thresholds are strict greater-than tests on the share of the filtered total. CXPACKET at
        /// exactly 20 is High, at 20.1 Critical, and at 5 Medium. Unlisted types reach at most
        /// High, above 25. Because the share depends on MinWaitTime and idle exclusion, the same
        /// wait can change severity when those filters change.
        /// </summary>
        private static string GetWaitSeverity(string waitType, double percentage)
        {
            return waitType switch
            {
                "LCK_M_X" or "RESOURCE_SEMAPHORE" or "THREADPOOL" => percentage > 10 ? "Critical" : "High",
                "CXPACKET" or "WRITELOG" or "PAGEIOLATCH_EX" or "SOS_SCHEDULER_YIELD" => percentage > 20 ? "Critical" : percentage > 5 ? "High" : "Medium",
                "ASYNC_NETWORK_IO" or "PAGELATCH_EX" or "IO_COMPLETION" => percentage > 15 ? "High" : "Medium",
                _ => percentage > 25 ? "High" : "Low"
            };
        }
    }
}
