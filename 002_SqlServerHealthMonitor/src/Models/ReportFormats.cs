namespace SqlServerHealthMonitor.Models;

/// <summary>
/// The delivery formats of a <see cref="ServerReportSchedule"/>: Html goes inline as the mail
/// body, Pdf and Csv go as an attachment.
/// </summary>
public static class ReportFormats
{
    public const string Html = "Html";
    public const string Pdf = "Pdf";
    public const string Csv = "Csv";

    public static readonly IReadOnlyList<string> All = new[] { Html, Pdf, Csv };

    public static bool IsAttachment(string? format) =>
        string.Equals(format, Pdf, StringComparison.OrdinalIgnoreCase)
        || string.Equals(format, Csv, StringComparison.OrdinalIgnoreCase);
}
