using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Builds the live blocking chains of a server from its waiting tasks and keeps one
/// <see cref="BlockingHistory"/> row per chain and sample.
/// </summary>
public class BlockingMonitoringService : IBlockingMonitoringService
{
    private readonly MonitoringDbContext _context;
    private readonly ISqlServerMonitoringService _monitoringService;
    private readonly ILogger<BlockingMonitoringService> _logger;

    public BlockingMonitoringService(
        MonitoringDbContext context,
        ISqlServerMonitoringService monitoringService,
        ILogger<BlockingMonitoringService> logger)
    {
        _context = context;
        _monitoringService = monitoringService;
        _logger = logger;
    }

    /// <summary>
    /// A task is blocked when another session blocks it: parallel tasks waiting on their own
    /// session and the negative ids SQL Server gives owners it cannot name are left out. Every
    /// blocked session is followed up to its head blocker, and the chains come longest wait first.
    /// A read that fails throws.
    /// </summary>
    public async Task<List<BlockingChainInfo>> GetCurrentBlockingAsync(string connectionString)
    {
        var waiting = await _monitoringService.GetCurrentlyWaitingTasksAsync(connectionString, excludeIdleWaits: false);

        // A session waiting in several tasks counts once, with its longest wait.
        var blocked = waiting
            .Where(t => t.BlockingSessionId > 0 && t.BlockingSessionId != t.SessionId)
            .GroupBy(t => t.SessionId)
            .ToDictionary(g => g.Key, g => g.MaxBy(t => t.WaitDurationMs)!);

        var chains = blocked.Values
            .GroupBy(t => HeadOf(t.SessionId, blocked))
            .Select(g =>
            {
                var sessions = g.OrderByDescending(t => t.WaitDurationMs).ToList();
                return new BlockingChainInfo
                {
                    HeadBlockerSpid = g.Key,
                    BlockedSessions = sessions,
                    MaxWaitTimeSeconds = sessions[0].WaitDurationMs / 1000.0,
                    WaitType = sessions[0].WaitType
                };
            })
            .OrderByDescending(c => c.MaxWaitTimeSeconds)
            .ToList();

        // A head that waits itself (on anything but a lock) is described by its own task; the
        // others, often sleeping with an open transaction, by their session.
        var unread = new List<BlockingChainInfo>();
        foreach (var chain in chains)
        {
            var own = waiting.FirstOrDefault(t => t.SessionId == chain.HeadBlockerSpid);
            if (own == null) unread.Add(chain);
            else Describe(chain, own.LoginName, own.HostName, own.DatabaseName, own.QueryText);
        }
        if (unread.Count > 0) await ReadHeadSessionsAsync(connectionString, unread);

        return chains;
    }

    /// <summary>
    /// Follows the blocked-by links to a session that is not blocked. Two sessions blocking each
    /// other (until the deadlock monitor ends it) stop the walk at the first session seen twice.
    /// </summary>
    private static int HeadOf(int sessionId, Dictionary<int, WaitingTaskInfo> blocked)
    {
        var seen = new HashSet<int>();
        while (blocked.TryGetValue(sessionId, out var task) && seen.Add(sessionId))
            sessionId = task.BlockingSessionId!.Value;
        return sessionId;
    }

    private static void Describe(BlockingChainInfo chain, string login, string host, string database, string query)
    {
        chain.HeadBlockerLoginName = login;
        chain.HeadBlockerHostName = host;
        chain.HeadBlockerDatabaseName = database;
        chain.HeadBlockerQueryText = query;
    }

    /// <summary>Login, host, database and most recent statement of the heads; a head without a connection stays blank.</summary>
    private static async Task ReadHeadSessionsAsync(string connectionString, List<BlockingChainInfo> chains)
    {
        var ids = chains.Select(c => c.HeadBlockerSpid).ToList();
        var sql = $@"
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                SELECT
                    c.session_id,
                    ISNULL(s.login_name, N'') AS login_name,
                    ISNULL(s.host_name, N'') AS host_name,
                    ISNULL(DB_NAME(s.database_id), N'') AS database_name,
                    ISNULL(t.text, N'') AS query_text
                FROM sys.dm_exec_connections c
                INNER JOIN sys.dm_exec_sessions s ON s.session_id = c.session_id
                OUTER APPLY sys.dm_exec_sql_text(c.most_recent_sql_handle) t
                WHERE c.session_id IN ({string.Join(", ", ids.Select((_, i) => "@s" + i))});
            ";

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        await using var cmd = new SqlCommand(sql, connection) { CommandTimeout = 10 };
        for (var i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue("@s" + i, ids[i]);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var sessionId = Convert.ToInt32(reader.GetValue(0));
            if (chains.FirstOrDefault(c => c.HeadBlockerSpid == sessionId) is { } chain)
                Describe(chain, reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4));
        }
    }

    public async Task<List<BlockingHistory>> GetBlockingHistoryAsync(string serverId, DateTime fromDate, DateTime toDate)
    {
        return await _context.BlockingHistories
            .Where(b => b.ServerId == serverId && b.Timestamp >= fromDate && b.Timestamp <= toDate)
            .OrderByDescending(b => b.Timestamp)
            .ToListAsync();
    }

    /// <summary>Stores the chain as seen now (UTC), its texts cut to the column sizes.</summary>
    public async Task SaveBlockingEventAsync(string serverId, BlockingChainInfo blockingChain)
    {
        _context.BlockingHistories.Add(new BlockingHistory
        {
            ServerId = serverId,
            Timestamp = DateTime.UtcNow,
            HeadBlockerSpid = blockingChain.HeadBlockerSpid,
            HeadBlockerLoginName = Cut(blockingChain.HeadBlockerLoginName, 128),
            HeadBlockerHostName = Cut(blockingChain.HeadBlockerHostName, 128),
            HeadBlockerDatabaseName = Cut(blockingChain.HeadBlockerDatabaseName, 128),
            HeadBlockerQueryText = Cut(blockingChain.HeadBlockerQueryText, 4000),
            BlockedSessionCount = blockingChain.BlockedSessionCount,
            BlockedSpids = Cut(string.Join(", ", blockingChain.BlockedSessions.Select(s => s.SessionId)), 2000),
            MaxWaitTimeSeconds = blockingChain.MaxWaitTimeSeconds,
            WaitType = Cut(blockingChain.WaitType, 60)
        });
        await _context.SaveChangesAsync();
    }

    private static string Cut(string value, int length) => value.Length <= length ? value : value[..length];

    public async Task CleanupOldBlockingDataAsync(int retentionDays)
    {
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        var deleted = await _context.BlockingHistories.Where(b => b.Timestamp < cutoff).ExecuteDeleteAsync();
        if (deleted > 0)
        {
            _logger.LogInformation("Cleaned up {Count} old blocking history records", deleted);
        }
    }
}
