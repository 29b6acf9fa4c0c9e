using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Stores the new lines of a server's error logs as <see cref="ErrorLogEvent"/> rows and reads
/// them back.
///
/// Harvesting is incremental: each (server, source) keeps the newest stored line's time stamp as
/// a high-water mark and reads from there. The first harvest stores the lines already in the log
/// as the baseline; only lines harvested after it count as new (and may alert).
/// </summary>
public class ErrorLogHarvestService : IErrorLogHarvestService
{
    /// <summary>Lines read per harvest; a longer backlog is read on the next harvests.</summary>
    private const int MaxRowsPerHarvest = 5000;

    /// <summary>
    /// An error line's context: up to this many log lines before and after it, written within
    /// <see cref="ContextWindow"/> of it.
    /// </summary>
    private const int ContextLines = 5;
    private static readonly TimeSpan ContextWindow = TimeSpan.FromMinutes(1);

    private const int MessageLength = 4000;
    private const int ProcessInfoLength = 100;

    private readonly MonitoringDbContext _db;
    private readonly IErrorLogService _errorLog;
    private readonly ILogger<ErrorLogHarvestService> _logger;

    public ErrorLogHarvestService(MonitoringDbContext db, IErrorLogService errorLog, ILogger<ErrorLogHarvestService> logger)
    {
        _db = db;
        _errorLog = errorLog;
        _logger = logger;
    }

    public async Task<ErrorLogHarvestResult> HarvestAsync(string serverId, ErrorLogSource source, CancellationToken ct = default)
    {
        var server = await _db.SqlServerInstances.AsNoTracking().FirstOrDefaultAsync(s => s.Id == serverId, ct)
                     ?? throw new InvalidOperationException($"Server {serverId} not found");

        var state = await _db.ErrorLogHarvestStates.FirstOrDefaultAsync(s => s.ServerId == serverId && s.Source == source, ct);
        if (state == null)
        {
            state = new ErrorLogHarvestState { ServerId = serverId, Source = source };
            _db.ErrorLogHarvestStates.Add(state);
        }
        state.LastHarvestAt = DateTime.UtcNow;

        var result = new ErrorLogHarvestResult { IsBaseline = !state.IsBaselined };
        var mark = state.LastLoggedAt;

        // The baseline keeps the newest lines of the log; later harvests read on from the mark in
        // log order, so a backlog past the cap is picked up by the next harvest.
        var query = new ErrorLogQuery
        {
            Source = source,
            From = mark,
            MaxRows = MaxRowsPerHarvest,
            NewestFirst = result.IsBaseline,
        };

        ErrorLogReadResult read;
        try
        {
            read = await _errorLog.ReadAsync(server.ConnectionString, query, ct);
        }
        catch (Exception ex)
        {
            read = new ErrorLogReadResult { IsUnavailable = true, UnavailableReason = ex.Message };
            _logger.LogError(ex, "Error log harvest failed for server {ServerId} ({Source})", serverId, source);
        }

        if (read.IsUnavailable)
        {
            result.Error = read.UnavailableReason ?? "The error log could not be read.";
            state.LastError = Truncate(result.Error, 900);
            await _db.SaveChangesAsync(ct);
            return result;
        }
        if (read.Truncated && !result.IsBaseline)
        {
            _logger.LogWarning("Error log harvest for server {ServerId} ({Source}) read the first {Count} new lines; the rest follow next time.",
                serverId, source, MaxRowsPerHarvest);
        }

        // Log order: oldest first, lines of the same instant in the order the log wrote them.
        var lines = (query.NewestFirst ? Enumerable.Reverse(read.Entries) : read.Entries)
            .Where(e => e.LogDate != null && (mark == null || e.LogDate >= mark))
            .OrderBy(e => e.LogDate)
            .ToList();

        // Lines at the mark's own instant may have been stored already.
        var storedAtMark = mark == null
            ? new HashSet<string>()
            : (await _db.ErrorLogEvents
                .Where(e => e.ServerId == serverId && e.Source == source && e.LoggedAt == mark)
                .Select(e => e.Message)
                .ToListAsync(ct)).ToHashSet(StringComparer.Ordinal);

        var harvestedAt = DateTime.UtcNow;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var message = Truncate(line.Text, MessageLength);
            if (line.LogDate == mark && !storedAtMark.Add(message))
                continue;

            var evt = new ErrorLogEvent
            {
                ServerId = serverId,
                Source = source,
                LoggedAt = line.LogDate!.Value,
                HarvestedAt = harvestedAt,
                Level = line.Level,
                Category = line.Category,
                ErrorNumber = line.ErrorNumber,
                Severity = line.Severity,
                ProcessInfo = Truncate(line.ProcessInfo, ProcessInfoLength),
                Message = message,
            };
            if (line.Level >= ErrorLogLevel.Error)
            {
                evt.ContextStatus = ErrorLogContextStatus.Captured;
                evt.ContextJson = JsonSerializer.Serialize(lines
                    .Skip(Math.Max(0, i - ContextLines))
                    .Take(Math.Min(i, ContextLines) + 1 + ContextLines)
                    .Where(l => (l.LogDate!.Value - line.LogDate.Value).Duration() <= ContextWindow)
                    .Select(l => new { logDate = l.LogDate, process = l.ProcessInfo, text = l.Text }));
            }
            result.Events.Add(evt);
        }

        _db.ErrorLogEvents.AddRange(result.Events);
        if (lines.Count > 0)
            state.LastLoggedAt = lines[^1].LogDate;
        state.IsBaselined = true;
        state.LastError = null;
        await _db.SaveChangesAsync(ct);

        if (result.Events.Count > 0)
        {
            _logger.LogInformation("Error log harvest for server {ServerId} ({Source}): {Count} line(s) stored{Baseline}.",
                serverId, source, result.Events.Count, result.IsBaseline ? " as the baseline" : string.Empty);
        }
        return result;
    }

    public async Task<ErrorLogEvent?> GetEventAsync(string serverId, long id, CancellationToken ct = default)
    {
        var query = _db.ErrorLogEvents.AsNoTracking().Where(e => e.Id == id);
        if (!string.IsNullOrEmpty(serverId))
            query = query.Where(e => e.ServerId == serverId);
        return await query.FirstOrDefaultAsync(ct);
    }

    public async Task<ErrorLogHistoryPage> GetHistoryAsync(
        string serverId,
        ErrorLogSource? source,
        ErrorLogLevel? minLevel,
        string? search,
        int hours,
        int pageSize,
        int currentPage,
        CancellationToken ct = default)
    {
        var query = _db.ErrorLogEvents.AsNoTracking().AsQueryable();
        var states = _db.ErrorLogHarvestStates.AsNoTracking().AsQueryable();
        if (!string.IsNullOrEmpty(serverId))
        {
            query = query.Where(e => e.ServerId == serverId);
            states = states.Where(s => s.ServerId == serverId);
        }
        if (source is { } s)
            query = query.Where(e => e.Source == s);
        if (minLevel is { } level)
            query = query.Where(e => e.Level >= level);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            query = query.Where(e => e.Message.Contains(term));
        }
        // LoggedAt is the server's local time, compared with this machine's local clock.
        if (hours > 0)
        {
            var since = DateTime.Now.AddHours(-hours);
            query = query.Where(e => e.LoggedAt >= since);
        }

        var page = new ErrorLogHistoryPage { TotalCount = await query.CountAsync(ct) };
        page.Events = await query
            .OrderByDescending(e => e.LoggedAt)
            .ThenByDescending(e => e.Id)
            .Skip(Math.Max(0, currentPage - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);
        page.HarvestStates = await states.OrderBy(h => h.ServerId).ThenBy(h => h.Source).ToListAsync(ct);
        return page;
    }

    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value.Substring(0, max);
}
