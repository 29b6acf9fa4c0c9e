/*
 * Serves an error log page for a chosen server in two ways: a live read of the instance's SQL
 * Server or SQL Agent log, and a paged view of previously harvested events with their harvest
 * baselines. OnGetAsync renders the page shell. It fills the server picker and, unless the edition
 * is Azure SQL Database, lists the available log files. The table data then comes from the JSON
 * handlers for live entries, harvested history, correlation and event detail, and both correlation
 * handlers ask the correlation service for activity within a window around one timestamp.
 * BuildQuery and the source and level parsing are shared by the live JSON handler and the CSV
 * export, so both apply the same filters.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages;

/// <summary>
/// Error log viewer (SQL Server error log or SQL Agent log), and the harvested history
/// with a one-click correlation against the sampled metrics.
/// </summary>
public class ErrorLogModel : PageModel
{
    private readonly IMultiServerService _multiServerService;
    private readonly IErrorLogService _errorLog;
    private readonly IErrorLogHarvestService _harvest;
    private readonly IErrorLogCorrelationService _correlation;
    private readonly ICloudCompatibilityService _cloudCompatibility;
    private readonly ILogger<ErrorLogModel> _logger;

    public ErrorLogModel(
        IMultiServerService multiServerService,
        IErrorLogService errorLog,
        IErrorLogHarvestService harvest,
        IErrorLogCorrelationService correlation,
        ICloudCompatibilityService cloudCompatibility,
        ILogger<ErrorLogModel> logger)
    {
        _multiServerService = multiServerService;
        _errorLog = errorLog;
        _harvest = harvest;
        _correlation = correlation;
        _cloudCompatibility = cloudCompatibility;
        _logger = logger;
    }

    [BindProperty(SupportsGet = true)]
    public string? SelectedServerId { get; set; }

    [BindProperty(SupportsGet = true)]
    public string Mode { get; set; } = "live";

    /// <summary>"sqlserver" for the SQL Server error log, "agent" for the SQL Agent log.</summary>
    [BindProperty(SupportsGet = true)]
    public string LogSource { get; set; } = "sqlserver";

    /// <summary>
    /// BuildQuery raises negative values to 0.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int ArchiveNumber { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Search { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? SecondarySearch { get; set; }

    [BindProperty(SupportsGet = true)]
    public string MinLevel { get; set; } = "information";

    /// <summary>
    /// Look-back window in hours for live reads and the export; 0 or less leaves the query's start
    /// time unset.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int Hours { get; set; } = 24;

    public List<SqlServerInstance> AvailableServers { get; set; } = new();
    public SelectList ServerSelectList { get; set; } = new(new List<SelectListItem>());
    public List<ErrorLogFileInfo> LogFiles { get; set; } = new();

    /// <summary>False when the server's edition cannot serve an error log.</summary>
    public bool PlatformSupportsErrorLog { get; set; } = true;
    /// <summary>
    /// Set only together with PlatformSupportsErrorLog = false, to explain why no log files are
    /// listed.
    /// </summary>
    public string? PlatformNote { get; set; }

    public async Task OnGetAsync()
    {
        // The picker is built before any early return, so the page can render a server list even
        // when nothing is selected.
        AvailableServers = await _multiServerService.GetServersAsync();
        BuildServerSelectList();

        if (string.IsNullOrEmpty(SelectedServerId))
            return;

        // An unknown id renders the page with an empty LogFiles list.
        var server = AvailableServers.FirstOrDefault(s => s.Id == SelectedServerId);
        if (server == null)
            return;

        // A failed edition check is only logged at debug level, and the code falls through to
        // listing log files, so trouble detecting the edition does not hide the log.
        try
        {
            var edition = await _cloudCompatibility.DetectEditionAsync(server.ConnectionString);
            // 5 = Azure SQL Database
            if (edition.EngineEdition == 5)
            {
                PlatformSupportsErrorLog = false;
                PlatformNote = "Azure SQL Database has no instance-level error log. Managed " +
                    "Instance and on-premises instances do; for a single database, use the " +
                    "Azure portal's diagnostics instead.";
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not detect the engine edition for {ServerId}", SelectedServerId);
        }

        // The source string is parsed the same way as in the other handlers, so any value other
        // than "agent" lists SQL Server log files.
        LogFiles = await _errorLog.GetLogFilesAsync(server.ConnectionString, ParseSource(LogSource));
    }

    /// <summary>Live mode: page through the instance's own error log.</summary>
    public async Task<IActionResult> OnGetEntriesAsync(string? selectedServerId,
        string? logSource = null, int archiveNumber = 0, string? search = null,
        string? secondarySearch = null, string? minLevel = null, int hours = 24,
        int maxRows = 2000)
    {
        try
        {
            // This handler runs without OnGetAsync, so AvailableServers is usually still empty and
            // ResolveServerAsync loads the server list itself.
            var server = await ResolveServerAsync(selectedServerId);
            // Failures come back as a JSON body with an error or unavailable key rather than an
            // HTTP error status, so the client has to branch on those keys.
            if (server == null)
                return new JsonResult(new { error = "Server not found" });

            var query = BuildQuery(logSource, archiveNumber, search, secondarySearch, minLevel,
                hours, maxRows);
            var result = await _errorLog.ReadAsync(server.ConnectionString, query);

            // An unavailable log gets its own key, separate from error, so the client can show the
            // service's reason instead of a failure.
            if (result.IsUnavailable)
                return new JsonResult(new { unavailable = result.UnavailableReason });

            // The counts come from the service's per-level totals rather than from the returned
            // rows. A level missing from that map counts as 0.
            return new JsonResult(new
            {
                data = result.Entries.Select(e => new
                {
                    timestamp = e.LogDate,
                    process = e.ProcessInfo,
                    text = e.Text,
                    level = e.Level.ToString().ToLowerInvariant(),
                    category = e.Category.ToString().ToLowerInvariant(),
                    errorNumber = e.ErrorNumber,
                    severity = e.Severity,
                }),
                truncated = result.Truncated,
                maxRows,
                counts = new
                {
                    critical = Count(result, ErrorLogLevel.Critical),
                    error = Count(result, ErrorLogLevel.Error),
                    warning = Count(result, ErrorLogLevel.Warning),
                    information = Count(result, ErrorLogLevel.Information),
                },
            });
        }
        catch (Exception ex)
        {
            // The exception message is sent to the client as the error text.
            _logger.LogError(ex, "Error reading the error log");
            return new JsonResult(new { error = ex.Message });
        }
    }

    /// <summary>Harvested mode: the accumulated history, filterable, with baselines.</summary>
    public async Task<IActionResult> OnGetHarvestedAsync(string? selectedServerId,
        string? logSource = null, string? minLevel = null, string? search = null,
        int hours = 168, int pageSize = 200, int currentPage = 1)
    {
        try
        {
            // An empty logSource is passed as null, so the history covers every source, whereas
            // the live read falls back to the SQL Server log. Page size is clamped to 25..1000, so
            // 10 becomes 25 and 5000 becomes 1000. The response's maxRows echoes the requested
            // pageSize, not the clamped one.
            var history = await _harvest.GetHistoryAsync(
                selectedServerId, string.IsNullOrEmpty(logSource) ? null : ParseSource(logSource),
                ParseLevel(minLevel), search, hours,
                Math.Clamp(pageSize, 25, 1000), currentPage);

            // Here truncated means more matching events exist beyond this page: a TotalCount of
            // 450 with 200 rows returned gives true. Unlike the live handler, the level counts
            // cover only the rows on this page.
            return new JsonResult(new
            {
                data = history.Events.Select(e => new
                {
                    timestamp = e.LoggedAt,
                    harvestedAt = e.HarvestedAt,
                    process = e.ProcessInfo,
                    text = e.Message,
                    level = e.Level.ToString().ToLowerInvariant(),
                    category = e.Category.ToString().ToLowerInvariant(),
                    errorNumber = e.ErrorNumber,
                    severity = e.Severity,
                    source = e.Source.ToString(),
                    id = e.Id,
                    hasContext = e.ContextStatus != ErrorLogContextStatus.NotApplicable,
                }),
                totalCount = history.TotalCount,
                truncated = history.TotalCount > history.Events.Count,
                maxRows = pageSize,
                counts = new
                {
                    critical = history.Events.Count(e => e.Level == ErrorLogLevel.Critical),
                    error = history.Events.Count(e => e.Level == ErrorLogLevel.Error),
                    warning = history.Events.Count(e => e.Level == ErrorLogLevel.Warning),
                    information = history.Events.Count(e => e.Level == ErrorLogLevel.Information),
                },
                baselines = history.HarvestStates.Select(h => new
                {
                    source = h.Source.ToString(),
                    lastHarvestAt = h.LastHarvestAt,
                    lastLoggedAt = h.LastLoggedAt,
                    isBaselined = h.IsBaselined,
                    lastError = h.LastError,
                }),
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading harvested error log events");
            return new JsonResult(new { error = ex.Message });
        }
    }

    /// <summary>The correlation drill-down for one error log row.</summary>
    public async Task<IActionResult> OnGetCorrelationAsync(string? selectedServerId,
        string at, int windowMinutes = 15)
    {
        try
        {
            // Parsing with the invariant culture keeps the accepted timestamp format independent
            // of the server's regional settings. An unparsable value returns an error object
            // instead of throwing.
            if (!DateTime.TryParse(at, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var timestamp))
            {
                return new JsonResult(new { error = "Unparsable timestamp" });
            }

            // windowMinutes is passed on as given; no bounds are applied to it here.
            var correlation = await _correlation.GetAsync(selectedServerId, timestamp, windowMinutes);

            return new JsonResult(new
            {
                windowMinutes,
                coverage = "NotHarvested",
                items = correlation.Items.Select(i => new
                {
                    timestamp = i.At,
                    kind = i.Kind,
                    title = i.Title,
                    detail = i.Detail,
                    tone = i.Tone,
                    offsetSeconds = i.OffsetSeconds,
                }),
                nearestSample = correlation.SampleAt == null ? null : new
                {
                    timestamp = correlation.SampleAt,
                    cpuUsagePercent = correlation.CpuUsagePercent,
                    memoryUsageMB = correlation.MemoryUsageMB,
                    activeConnections = correlation.ActiveConnections,
                    blockedProcesses = correlation.BlockedProcesses,
                },
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error building the correlation for a live error log row");
            return new JsonResult(new { error = ex.Message });
        }
    }

    /// <summary>The correlation drill-down (and stored context) for one harvested event.</summary>
    public async Task<IActionResult> OnGetEventDetailAsync(string? selectedServerId,
        long id, int windowMinutes = 15)
    {
        try
        {
            var evt = await _harvest.GetEventAsync(selectedServerId, id);
            if (evt == null)
                return new JsonResult(new { error = "Event not found" });

            // The correlation window is centred on the event's LoggedAt, not on the time it was
            // harvested.
            var correlation = await _correlation.GetAsync(
                selectedServerId, evt.LoggedAt, windowMinutes);

            // Enum values keep their original casing here, unlike the lowercased ones in the list
            // handlers. ContextJson is deserialized to an object so it is emitted as nested JSON
            // rather than a quoted string; a null or empty context becomes null.
            return new JsonResult(new
            {
                timestamp = evt.LoggedAt,
                harvestedAt = evt.HarvestedAt,
                level = evt.Level.ToString(),
                category = evt.Category.ToString(),
                errorNumber = evt.ErrorNumber,
                severity = evt.Severity,
                process = evt.ProcessInfo,
                message = evt.Message,
                source = evt.Source.ToString(),
                contextStatus = evt.ContextStatus.ToString(),
                context = string.IsNullOrEmpty(evt.ContextJson)
                    ? null
                    : JsonSerializer.Deserialize<object>(evt.ContextJson),
                windowMinutes,
                items = correlation.Items.Select(i => new
                {
                    timestamp = i.At,
                    kind = i.Kind,
                    title = i.Title,
                    detail = i.Detail,
                    tone = i.Tone,
                    offsetSeconds = i.OffsetSeconds,
                }),
                nearestSample = correlation.SampleAt == null ? null : new
                {
                    timestamp = correlation.SampleAt,
                    cpuUsagePercent = correlation.CpuUsagePercent,
                    memoryUsageMB = correlation.MemoryUsageMB,
                    activeConnections = correlation.ActiveConnections,
                    blockedProcesses = correlation.BlockedProcesses,
                },
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading the error log event detail");
            return new JsonResult(new { error = ex.Message });
        }
    }

    public async Task<IActionResult> OnPostExportCsvAsync()
    {
        // The bound properties (server, source, archive, filters, hours) come from the posted
        // form. The picker is rebuilt so that returning Page() can still render.
        AvailableServers = await _multiServerService.GetServersAsync();
        BuildServerSelectList();

        var server = AvailableServers.FirstOrDefault(s => s.Id == SelectedServerId);
        if (server == null)
            return Page();

        // Uses the same query rules as the live view but asks for 50000 rows, the top of
        // BuildQuery's clamp, so the export is not held to the live handler's default of 2000.
        var query = BuildQuery(LogSource, ArchiveNumber, Search, SecondarySearch, MinLevel,
            Hours, maxRows: 50000);
        var result = await _errorLog.ReadAsync(server.ConnectionString, query);

        var csv = new StringBuilder();
        csv.AppendLine("Timestamp,Level,Category,Error,Severity,Process,Message");
        foreach (var entry in result.Entries)
        {
            // Only ProcessInfo and Text go through Csv quoting; the other columns are comma-free
            // dates, enum names and numbers. Missing dates and numbers become empty cells.
            csv.AppendLine(string.Join(",", new[]
            {
                entry.LogDate?.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty,
                entry.Level.ToString(),
                entry.Category.ToString(),
                entry.ErrorNumber?.ToString() ?? string.Empty,
                entry.Severity?.ToString() ?? string.Empty,
                Csv(entry.ProcessInfo),
                Csv(entry.Text),
            }));
        }

        // The timestamp in the file name is local time from DateTime.Now.
        var fileName = $"errorlog_{server.Name}_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
        return File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", fileName);
    }

    /// <summary>
    /// With hours 24, From is set to now minus 24 hours in local time; with hours 0 or less, From
    /// stays null. To is always null, so the range is open at the recent end. MaxRows is clamped to
    /// 100..50000: 2000 passes through, 50 becomes 100 and 100000 becomes 50000.
    /// </summary>
    private ErrorLogQuery BuildQuery(string? logSource, int archiveNumber, string? search,
        string? secondarySearch, string? minLevel, int hours, int maxRows) => new()
    {
        Source = ParseSource(logSource),
        ArchiveNumber = Math.Max(0, archiveNumber),
        From = hours <= 0 ? null : DateTime.Now.AddHours(-hours),
        To = null,
        Search = search,
        SecondarySearch = secondarySearch,
        MinLevel = ParseLevel(minLevel),
        MaxRows = Math.Clamp(maxRows, 100, 50000),
        NewestFirst = true,
    };

    /// <summary>
    /// A level absent from CountsByLevel counts as 0 rather than throwing.
    /// </summary>
    private static int Count(ErrorLogReadResult result, ErrorLogLevel level) =>
        result.CountsByLevel.TryGetValue(level, out var count) ? count : 0;

    /// <summary>
    /// The match ignores case. Only "agent" selects the SQL Agent log; null, empty or any other
    /// text selects the SQL Server log.
    /// </summary>
    private static ErrorLogSource ParseSource(string? source) =>
        string.Equals(source, "agent", StringComparison.OrdinalIgnoreCase)
            ? ErrorLogSource.SqlAgent
            : ErrorLogSource.SqlServer;

    /// <summary>
    /// "information", null and any unknown text all map to null, so the default MinLevel leaves the
    /// query's MinLevel unset.
    /// </summary>
    private static ErrorLogLevel? ParseLevel(string? level) =>
        (level ?? string.Empty).ToLowerInvariant() switch
        {
            "critical" => ErrorLogLevel.Critical,
            "error" => ErrorLogLevel.Error,
            "warning" => ErrorLogLevel.Warning,
            _ => null
        };

    /// <summary>
    /// Turns line breaks into spaces so each entry stays on one CSV row, then doubles embedded
    /// quotes and wraps the field in quotes: say "hi" becomes "say ""hi""".
    /// </summary>
    private static string Csv(string? value)
    {
        var s = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Returns null for a missing id or one not in the list. It reuses AvailableServers when that
    /// is already loaded and fetches the list otherwise.
    /// </summary>
    private async Task<SqlServerInstance?> ResolveServerAsync(string? serverId)
    {
        if (string.IsNullOrEmpty(serverId)) return null;
        var servers = AvailableServers.Any() ? AvailableServers : await _multiServerService.GetServersAsync();
        return servers.FirstOrDefault(s => s.Id == serverId);
    }

    /// <summary>
    /// The first item is a placeholder with an empty value, selected when no server is chosen. The
    /// SelectList's selected value also follows SelectedServerId.
    /// </summary>
    private void BuildServerSelectList()
    {
        var items = new List<SelectListItem>
        {
            new() { Value = "", Text = "Select Server", Selected = string.IsNullOrEmpty(SelectedServerId) }
        };
        items.AddRange(AvailableServers.Select(s => new SelectListItem
        {
            Value = s.Id,
            Text = s.Name,
            Selected = s.Id == SelectedServerId
        }));
        ServerSelectList = new SelectList(items, "Value", "Text", SelectedServerId);
    }
}
