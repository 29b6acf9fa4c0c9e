/*
 * Drives a backup-status page. A plain GET only fills the server dropdown. Named GET handlers
 * return JSON for one server's backup status and for one database's backup history. A POST builds
 * the same status data into a downloadable CSV file. The status and export paths pass a server id
 * straight to the backup monitoring service. The history path first resolves the id to a server
 * and passes its connection string instead. Thresholds are read from the options monitor's
 * CurrentValue on each request, so changed settings show up without a restart.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using System.Text;
using System.Linq;

namespace SqlServerHealthMonitor.Pages;

public class BackupsModel : PageModel
{
    private readonly IMultiServerService _multiServerService;
    private readonly IBackupMonitoringService _backups;
    private readonly IOptionsMonitor<BackupMonitoringSettings> _settings;
    private readonly ILogger<BackupsModel> _logger;

    public List<SqlServerInstance> AvailableServers { get; set; } = new();
    public SelectList ServerSelectList { get; set; } = new(new List<SelectListItem>());

    public BackupsModel(
        IMultiServerService multiServerService,
        IBackupMonitoringService backups,
        IOptionsMonitor<BackupMonitoringSettings> settings,
        ILogger<BackupsModel> logger)
    {
        _multiServerService = multiServerService;
        _backups = backups;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// SupportsGet lets the id bind from the query string on GET as well as POST. The export
    /// handler reads it from this property, while the status and history handlers take their own
    /// parameters.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? SelectedServerId { get; set; }

    public BackupMonitoringSettings Settings => _settings.CurrentValue;

    public async Task OnGetAsync()
    {
        AvailableServers = await _multiServerService.GetServersAsync();
        BuildServerSelectList();
    }

    public async Task<IActionResult> OnGetStatusAsync(string? selectedServerId)
    {
        try
        {
            // The id is passed as received. The null-forgiving operator only silences the
            // compiler, so a missing query value reaches the service as null.
            var statuses = await _backups.GetStatusAsync(selectedServerId!);
            var settings = _settings.CurrentValue;

            // When the list is empty, available is false and lastCheckedAt is null, and the Count
            // guard keeps Max from running on an empty sequence. Each level is counted separately,
            // so the four counts add up to the total only if every status has one of these levels.
            return new JsonResult(new
            {
                available = statuses.Count > 0,
                lastCheckedAt = statuses.Count > 0 ? statuses.Max(r => r.CheckedAt) : (DateTime?)null,
                thresholds = new
                {
                    fullMaxAgeHours = settings.FullMaxAgeHours,
                    diffMaxAgeHours = settings.DiffMaxAgeHours,
                    logMaxAgeMinutes = settings.LogMaxAgeMinutes,
                    lookbackDays = settings.LookbackDays
                },
                counts = new
                {
                    critical = statuses.Count(r => r.Level == BackupStatusLevel.Critical),
                    warning = statuses.Count(r => r.Level == BackupStatusLevel.Warning),
                    ok = statuses.Count(r => r.Level == BackupStatusLevel.Ok),
                    notApplicable = statuses.Count(r => r.Level == BackupStatusLevel.NotApplicable)
                },
                databases = statuses.Select(r => new
                {
                    databaseName = r.DatabaseName,
                    recoveryModel = r.RecoveryModel,
                    state = r.State,
                    status = r.Level.ToString().ToLowerInvariant(),
                    reason = r.Reason,
                    lastFull = r.LastFull,
                    lastDiff = r.LastDiff,
                    lastLog = r.LastLog,
                    fullChainBroken = r.LastFull.HasValue && !r.LastFullChainBase.HasValue,
                    recoveryPointAgeMinutes = r.RecoveryPointAgeMinutes
                })
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading backup status");
            // Errors come back as JSON with an error property and not as a failing status code, so
            // the client must check for that property.
            return new JsonResult(new { error = ex.Message });
        }
    }

    public async Task<IActionResult> OnGetHistoryAsync(string selectedServerId, string databaseName, int take = 40)
    {
        try
        {
            var server = await ResolveServerAsync(selectedServerId);
            // An empty or unknown id produces the same error shape as an exception does.
            if (server == null) return new JsonResult(new { error = "Server not found" });

            var history = await _backups.GetHistoryAsync(server.ConnectionString, databaseName, take);
            return new JsonResult(new
            {
                databaseName,
                entries = history.Select(e => new
                {
                    type = e.Type,
                    finishedAt = e.FinishedAt,
                    sizeMB = e.SizeMB,
                    compressedSizeMB = e.CompressedSizeMB,
                    durationSeconds = e.DurationSeconds,
                    isCopyOnly = e.IsCopyOnly,
                    device = e.Device,
                    userName = e.UserName
                })
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading backup history for {Database}", databaseName);
            return new JsonResult(new { error = ex.Message });
        }
    }

    public async Task<IActionResult> OnPostExportCsvAsync()
    {
        AvailableServers = await _multiServerService.GetServersAsync();
        BuildServerSelectList();

        // With no server selected, an empty string is passed rather than null.
        var statuses = await _backups.GetStatusAsync(SelectedServerId ?? string.Empty);

        var csv = new StringBuilder();
        csv.AppendLine("Database,Recovery model,State,Status,Reason,Last full,Last differential,Last log,Recovery point age (min)");
        foreach (var x in statuses)
        {
            // Level is written as its bare enum name and the timestamps as unquoted sortable text,
            // because neither can contain commas or quotes. Only free text goes through Csv. "F0"
            // rounds the age to whole minutes, so 90.6 becomes "91".
            csv.AppendLine(string.Join(',',
                Csv(x.DatabaseName), Csv(x.RecoveryModel), Csv(x.State),
                x.Level,
                Csv(x.Reason),
                x.LastFull?.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty,
                x.LastDiff?.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty,
                x.LastLog?.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty,
                x.RecoveryPointAgeMinutes?.ToString("F0") ?? string.Empty));
        }

        // Uses the server's local clock, stamped to the second, for example
        // backups_yyyyMMdd_HHmmss.csv.
        var fileName = $"backups_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
        return File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", fileName);
    }

    /// <summary>
    /// Always quotes the field and doubles any inner quotes, so say "hi" becomes "say ""hi""". Null
    /// becomes "".
    /// </summary>
    private static string Csv(string? value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";

    private async Task<SqlServerInstance?> ResolveServerAsync(string? serverId)
    {
        if (string.IsNullOrEmpty(serverId)) return null;
        // Reuses the list only if this request already loaded it. An empty list triggers a fresh
        // fetch every time.
        var servers = AvailableServers.Any() ? AvailableServers : await _multiServerService.GetServersAsync();
        return servers.FirstOrDefault(s => s.Id == serverId);
    }

    private void BuildServerSelectList()
    {
        // The placeholder has an empty value and is selected when no server id is set, which makes
        // "no server" a choice the form can post back.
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
        // Passing SelectedServerId as the selected value marks the matching item, on top of the
        // Selected flags set above.
        ServerSelectList = new SelectList(items, "Value", "Text", SelectedServerId);
    }
}
