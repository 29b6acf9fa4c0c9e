namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Sends an email with a pre-rendered subject + HTML body (e.g. a scheduled report), optionally with
/// attachments. See <see cref="EmailSendResult"/> for the outcome of a send.
/// </summary>
public interface IEmailSender
{
    /// <summary>
    /// Recipients and attachments are optional, and the outcome comes back in the returned result.
    /// </summary>
    Task<EmailSendResult> SendAsync(string subject, string htmlBody, IEnumerable<string>? recipients = null,
        IReadOnlyList<EmailAttachment>? attachments = null);
}
