using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Live SQL Agent job inspection — jobs, steps, schedules and recent run history from <c>msdb</c>.
/// </summary>
public interface IAgentJobService
{
    /// <summary>
    /// Every method takes a usable plain connection string rather than a server id.
    /// </summary>
    Task<List<AgentJobInfo>> GetJobsAsync(string connectionString);
    /// <summary>
    /// msdb identifies jobs by a uniqueidentifier job_id, which is why this parameter is a Guid.
    /// </summary>
    Task<List<AgentJobStep>> GetJobStepsAsync(string connectionString, Guid jobId);
    Task<List<AgentJobSchedule>> GetJobSchedulesAsync(string connectionString, Guid jobId);
    Task<List<AgentJobHistoryEntry>> GetJobHistoryAsync(string connectionString, Guid jobId, int limit, bool jobLevelOnly);
}
