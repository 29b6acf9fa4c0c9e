using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Background worker that fires due scheduled reports. Wakes every minute,
/// evaluates each enabled <c>ServerReportSchedule</c> via
/// <see cref="IScheduledReportService.ComputeNextDueAtUtc"/>, and sends the
/// HTML body (+ optional PDF/CSV attachment) to the resolved recipient list.
/// </summary>
public class ScheduledReportDispatchService : BackgroundService
{
    // How often to wake up to evaluate schedules. One minute is the finest
    // resolution Daily schedules need (they target an HH:mm); a Weekly/Monthly
    // schedule could tolerate coarser polling, but a single shared loop keeps
    // the service simple.
    private static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(1);

    // Short delay so we don't slam the DB during the first ticks of startup.
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(60);

    private readonly IServiceProvider _services;
    private readonly ILogger<ScheduledReportDispatchService> _logger;

    public ScheduledReportDispatchService(
        IServiceProvider services,
        ILogger<ScheduledReportDispatchService> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("ScheduledReportDispatchService started");

        // Cancellation during the startup wait ends the service quietly instead of faulting it.
        try { await Task.Delay(StartupDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunTickAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Scheduled report dispatch tick failed");
            }

            try { await Task.Delay(TickInterval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }

        _logger.LogInformation("ScheduledReportDispatchService stopped");
    }

    internal async Task RunTickAsync(CancellationToken ct)
    {
        // A fresh scope per tick gives each run its own DbContext, so tracked entities do not pile
        // up across ticks.
        using var scope = _services.CreateScope();
        var ctx = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
        var reportSvc = scope.ServiceProvider.GetRequiredService<IScheduledReportService>();
        var emailSender = scope.ServiceProvider.GetRequiredService<IEmailSender>();

        // A disabled e-mail channel means reports have nowhere to go: skip the
        // whole tick instead of dispatching into a guaranteed failure (each
        // failure would also latch LastSendError on every due schedule).
        var notificationStore = scope.ServiceProvider.GetRequiredService<INotificationSettingsStore>();
        var emailSettings = await notificationStore.GetAsync<EmailSettings>("Email");
        // Only an explicit false skips the tick. Missing settings (null) count as enabled.
        if (emailSettings?.Enabled == false)
        {
            _logger.LogInformation("Scheduled reports skipped: the email channel is switched off.");
            return;
        }

        // One timestamp is used for every schedule in this tick, so all due checks compare against
        // the same instant.
        var nowUtc = DateTime.UtcNow;
        var schedules = await ctx.ServerReportSchedules
            .Where(s => s.IsEnabled)
            .ToListAsync(ct);

        foreach (var schedule in schedules)
        {
            if (ct.IsCancellationRequested) return;

            // A null result means the schedule has no upcoming due time and is skipped.
            var due = reportSvc.ComputeNextDueAtUtc(schedule, nowUtc);
            if (due is null) continue;
            if (due.Value > nowUtc) continue;       // not yet due

            // Schedules are sent one after another and all share this tick's DbContext.
            await DispatchOneAsync(ctx, reportSvc, emailSender, schedule, ct);
        }
    }

    private async Task DispatchOneAsync(
        MonitoringDbContext ctx,
        IScheduledReportService reportSvc,
        IEmailSender emailSender,
        ServerReportSchedule schedule,
        CancellationToken ct)
    {
        try
        {
            var recipients = await reportSvc.ResolveRecipientsAsync(schedule);
            // No recipients counts as an error, but LastSentAt is left untouched.
            if (recipients.Count == 0)
            {
                _logger.LogWarning("Schedule {Id} '{Name}' has no recipients — skipping", schedule.Id, schedule.Name);
                schedule.LastSendError = "No recipients configured.";
                schedule.UpdatedAt = DateTime.UtcNow;
                await ctx.SaveChangesAsync(ct);
                return;
            }

            var rendered = await reportSvc.RenderForEmailAsync(schedule);

            var subject = $"[Health Monitor] {schedule.Name} — {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC";
            var attachments = rendered.Attachment is null
                ? null
                : new[] { rendered.Attachment };

            var result = await emailSender.SendAsync(
                subject,
                rendered.HtmlBody,
                recipients,
                attachments);

            // LastSentAt is stamped whether or not the send succeeded. Only LastSendError tells
            // the outcome apart.
            schedule.LastSentAt = DateTime.UtcNow;
            schedule.LastSendError = result.Success ? null : result.ErrorMessage;
            schedule.UpdatedAt = DateTime.UtcNow;
            await ctx.SaveChangesAsync(ct);

            if (result.Success)
                _logger.LogInformation("Sent scheduled report {Id} '{Name}' to {Count} recipient(s)",
                    schedule.Id, schedule.Name, recipients.Count);
            else
                _logger.LogWarning(
                    "Scheduled report {Id} '{Name}' failed to send: {Error}",
                    schedule.Id, schedule.Name, result.ErrorMessage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to dispatch scheduled report {Id}", schedule.Id);
            // The save itself may be what threw, so it gets its own guard. That way the loop can
            // carry on with the next schedule.
            try
            {
                // Record the failed attempt even if it's an infrastructure error.
                schedule.LastSendError = ex.Message;
                schedule.UpdatedAt = DateTime.UtcNow;
                await ctx.SaveChangesAsync(ct);
            }
            catch { /* best-effort — send failure stays in logs */ }
        }
    }
}
