namespace SqlServerHealthMonitor.Models;

/// <summary>
/// A scheduled e-mail report for one server or, with a null <see cref="ServerId"/>, for every
/// server.
/// </summary>
public class ServerReportSchedule
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>Null = dashboard-level report over every server.</summary>
    public string? ServerId { get; set; }

    /// <summary>Comma/semicolon/space-separated addresses; empty uses the e-mail default recipients.</summary>
    public string Recipients { get; set; } = string.Empty;

    /// <summary>"Hourly", "Daily" or "Weekly".</summary>
    public string Frequency { get; set; } = "Daily";

    /// <summary>UTC time of day for daily and weekly reports; null for hourly.</summary>
    public TimeSpan? TimeOfDayUtc { get; set; }

    /// <summary>Day of a weekly report; null for the other frequencies.</summary>
    public DayOfWeek? DayOfWeek { get; set; }

    /// <summary>Comma-joined section keys.</summary>
    public string Sections { get; set; } = string.Empty;

    /// <summary>One of <c>ReportFormats.All</c> ("Html", "Pdf", …).</summary>
    public string Format { get; set; } = "Html";

    public bool IsEnabled { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public string CreatedBy { get; set; } = string.Empty;

    /// <summary>UTC time of the last successful send; null when never sent.</summary>
    public DateTime? LastSentAt { get; set; }

    /// <summary>Error of the last send attempt; null after a successful one.</summary>
    public string? LastSendError { get; set; }
}
