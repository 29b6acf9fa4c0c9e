namespace SqlServerHealthMonitor.Services;

/// <summary>A file attached to an outgoing e-mail, e.g. a rendered report (CSV or PDF).</summary>
/// <param name="FileName">Name shown to the recipient, e.g. <c>weekly-20260101-0700.pdf</c>.</param>
/// <param name="ContentType">MIME type, e.g. <c>application/pdf</c>; blank means
/// <c>application/octet-stream</c>.</param>
/// <param name="Content">The file's bytes.</param>
public sealed record EmailAttachment(string FileName, string ContentType, byte[] Content);
