/*
 * Resolves a server and loads its SQL Agent jobs, then the detail of one job. The server list is
 * read first, outside the try, so a failure there is not caught here. SelectedServerId and JobId
 * come from the query string. Without a server id the first server is used. An id that matches no
 * server leaves every list empty and shows no error. Steps, schedules and history are loaded only
 * when JobId names a job in the list just read from that server.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages;

/// <summary>
/// The SQL Agent jobs of the selected server with their last outcome; for the chosen job also its
/// steps, schedules and latest history.
/// </summary>
public class AgentJobsModel : PageModel
{
    /// <summary>
    /// Passed to GetJobHistoryAsync as its limit, so the history section is bounded by 50 entries
    /// per request.
    /// </summary>
    private const int HistoryLimit = 50;

    private readonly IAgentJobService _agentJobService;
    private readonly IMultiServerService _multiServerService;
    private readonly ILogger<AgentJobsModel> _logger;

    public AgentJobsModel(IAgentJobService agentJobService, IMultiServerService multiServerService, ILogger<AgentJobsModel> logger)
    {
        _agentJobService = agentJobService;
        _multiServerService = multiServerService;
        _logger = logger;
    }

    public List<SqlServerInstance> Servers { get; set; } = new();
    [BindProperty(SupportsGet = true)]
    public string? SelectedServerId { get; set; }
    [BindProperty(SupportsGet = true)]
    public Guid? JobId { get; set; }
    public List<AgentJobInfo> Jobs { get; set; } = new();
    public AgentJobInfo? SelectedJob { get; set; }
    public List<AgentJobStep> Steps { get; set; } = new();
    public List<AgentJobSchedule> Schedules { get; set; } = new();
    public List<AgentJobHistoryEntry> History { get; set; } = new();
    public string? ErrorMessage { get; set; }

    public async Task OnGetAsync()
    {
        Servers = await _multiServerService.GetServersAsync();
        // An empty server list leaves SelectedServerId null, so the lookup below finds nothing and
        // the page renders empty.
        if (string.IsNullOrEmpty(SelectedServerId)) SelectedServerId = Servers.FirstOrDefault()?.Id;
        var server = Servers.FirstOrDefault(s => s.Id == SelectedServerId);
        if (server == null) return;

        try
        {
            Jobs = await _agentJobService.GetJobsAsync(server.ConnectionString);
            // A null JobId, or the id of a job that is not on this server, leaves SelectedJob
            // null, so only the job list is shown.
            SelectedJob = Jobs.FirstOrDefault(j => j.JobId == JobId);
            if (SelectedJob == null) return;

            Steps = await _agentJobService.GetJobStepsAsync(server.ConnectionString, SelectedJob.JobId);
            Schedules = await _agentJobService.GetJobSchedulesAsync(server.ConnectionString, SelectedJob.JobId);
            History = await _agentJobService.GetJobHistoryAsync(server.ConnectionString, SelectedJob.JobId, HistoryLimit, jobLevelOnly: false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error reading the agent jobs of server {ServerId}", server.Id);
            ErrorMessage = ex.Message;
        }
    }
}
