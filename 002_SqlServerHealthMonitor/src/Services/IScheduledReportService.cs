using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Builds, renders and addresses server report schedules.
/// </summary>
public interface IScheduledReportService
{
    /// <summary>Assembles the report document for <paramref name="schedule"/>'s server.</summary>
    Task<ReportDocument> BuildReportAsync(ServerReportSchedule schedule);

    /// <summary>Complete HTML email body.</summary>
    Task<string> BuildHtmlAsync(ServerReportSchedule schedule);

    /// <summary>Renders <paramref name="schedule"/>'s report and wraps it into the email body.</summary>
    Task<RenderedReport> RenderForEmailAsync(ServerReportSchedule schedule);

    /// <summary>The recipients the report for <paramref name="schedule"/> is sent to.</summary>
    Task<List<string>> ResolveRecipientsAsync(ServerReportSchedule schedule);

    /// <summary>The next due time after <paramref name="nowUtc"/>, or <c>null</c> when none.</summary>
    DateTime? ComputeNextDueAtUtc(ServerReportSchedule schedule, DateTime nowUtc);
}
