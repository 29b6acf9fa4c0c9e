/*
 * Runs a hosted background loop that captures login activity from every enabled monitored instance
 * and, about once a day, asks the login activity service to recalculate baselines. Each pass reads
 * the settings again, runs one capture pass in a fresh DI scope, and then waits the configured
 * interval. A failed pass waits a fixed back-off instead. Cancellation stops the loop at any wait
 * or between instances.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Data;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// One session of a login as read from a monitored instance.
/// </summary>
public sealed class LoginSessionSample
{
    public string LoginName { get; init; } = string.Empty;
    public long SessionId { get; init; }
    public DateTime LoginTime { get; init; }
    public string? HostName { get; init; }
    public string? ProgramName { get; init; }
    public bool IsRunning { get; init; }
    public long RowsReturned { get; init; }
    public long LogicalReads { get; init; }
    public long CpuMs { get; init; }
}

/// <summary>
/// A login's activity during one capture: session and request counts,
/// resource figures and the hosts and programs it was seen from.
/// </summary>
public sealed class LoginActivityDelta
{
    public string LoginName { get; init; } = string.Empty;
    public int Sessions { get; init; }
    public int ActiveRequests { get; init; }
    public long RowsReturned { get; init; }
    public long LogicalReads { get; init; }
    public long CpuMs { get; init; }
    public int DistinctHosts { get; init; }
    public int DistinctPrograms { get; init; }
    public string? TopHost { get; init; }
    public string? TopProgram { get; init; }
}

/// <summary>
/// Background capture of application login activity. Every
/// <c>LoginActivity:IntervalMinutes</c> it walks the enabled instances and
/// captures their login activity. Baselines recalculate once a day.
/// </summary>
public class LoginActivityBackgroundService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IOptionsMonitor<LoginActivitySettings> _settings;
    private readonly ILogger<LoginActivityBackgroundService> _logger;

    /// <summary>
    /// This value is kept only in memory, so after a restart baselines are recalculated on the
    /// first enabled pass.
    /// </summary>
    private DateTime _lastBaselineRun = DateTime.MinValue;

    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan ErrorBackoff = TimeSpan.FromMinutes(2);

    public LoginActivityBackgroundService(
        IServiceProvider serviceProvider,
        IOptionsMonitor<LoginActivitySettings> settings,
        ILogger<LoginActivityBackgroundService> logger)
    {
        _serviceProvider = serviceProvider;
        _settings = settings;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Login activity service started");

        try
        {
            // The delay lets the rest of the application start before the first capture. If
            // shutdown comes during this wait, the method returns without logging that it stopped.
            await Task.Delay(StartupDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Settings are read through IOptionsMonitor on each pass, so changes to Enabled or
            // IntervalMinutes apply from the next pass without a restart. A value of 0 or less
            // falls back to 5 minutes.
            var settings = _settings.CurrentValue;
            var interval = TimeSpan.FromMinutes(settings.IntervalMinutes > 0 ? settings.IntervalMinutes : 5);

            try
            {
                if (settings.Enabled)
                {
                    await RunTickAsync(stoppingToken);
                    await MaybeRecalculateBaselinesAsync(stoppingToken);
                }

                // The wait begins after the work is done, so passes are spaced by the work time
                // plus the interval. While the service is disabled, the loop still wakes once per
                // interval to check Enabled again.
                await Task.Delay(interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // The error path is reached only by a failure outside the per-instance handler,
                // such as the instance query. That failure also skips the baseline step for this
                // pass.
                _logger.LogError(ex, "Error in login activity tick");
                try
                {
                    await Task.Delay(ErrorBackoff, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        _logger.LogInformation("Login activity service stopped");
    }

    private async Task RunTickAsync(CancellationToken ct)
    {
        // A new scope for each pass gives the scoped DbContext and service a short life, because
        // the hosted service itself is a singleton.
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
        var loginActivity = scope.ServiceProvider.GetRequiredService<ILoginActivityService>();

        var instances = await db.SqlServerInstances
            .AsNoTracking()
            .Where(s => s.IsEnabled)
            .Select(s => new { s.Id, s.ConnectionString })
            .ToListAsync(ct);

        foreach (var instance in instances)
        {
            if (ct.IsCancellationRequested)
                break;

            try
            {
                // Failure on one instance is logged and the loop moves to the next one.
                // Cancellation is rethrown so that it ends the whole loop.
                await loginActivity.CaptureAsync(instance.Id, instance.ConnectionString, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Login activity capture failed for {ServerId}", instance.Id);
            }
        }
    }

    private async Task MaybeRecalculateBaselinesAsync(CancellationToken ct)
    {
        // The timestamp starts at DateTime.MinValue, so the first enabled pass always runs the
        // recalculation. It is set only after a success, so a failed run is tried again on the
        // next pass and not a day later.
        if ((DateTime.UtcNow - _lastBaselineRun).TotalHours < 24)
            return;

        using var scope = _serviceProvider.CreateScope();
        var loginActivity = scope.ServiceProvider.GetRequiredService<ILoginActivityService>();

        try
        {
            await loginActivity.RecalculateBaselinesAsync(ct);
            _lastBaselineRun = DateTime.UtcNow;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Login activity baseline recalculation failed");
        }
    }
}
