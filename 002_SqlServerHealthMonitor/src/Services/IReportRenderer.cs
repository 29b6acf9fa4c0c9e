using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Renders an already-assembled <see cref="ReportDocument"/> into a concrete file format.
/// </summary>
public interface IReportRenderer
{
    /// <summary>Renders the document as CSV.</summary>
    byte[] RenderCsv(ReportDocument doc);

    /// <summary>Renders the document as PDF.</summary>
    byte[] RenderPdf(ReportDocument doc);

    /// <summary>File extension (without leading dot) for <paramref name="format"/>.</summary>
    string FileExtension(string format);

    /// <summary>MIME content type matching <see cref="FileExtension"/>'s format.</summary>
    string ContentType(string format);
}
