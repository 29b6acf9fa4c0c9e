namespace SqlServerHealthMonitor.Services;

/// <summary>A rendered scheduled report, ready to hand to the e-mail sender.</summary>
public sealed record RenderedReport(string HtmlBody, EmailAttachment? Attachment);
