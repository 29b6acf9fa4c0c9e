using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// SMTP sender (System.Net.Mail). Settings are loaded from the store key "Email" on every call,
/// so a change on the Notifications page applies to the next mail.
///
/// Transport only: the global <see cref="EmailSettings.Enabled"/> switch is the callers' check,
/// as with <see cref="PagerDutySender"/>. Every failure, including bad settings, comes back as an
/// unsuccessful <see cref="EmailSendResult"/>; nothing is thrown.
/// </summary>
public sealed class EmailSender : IEmailSender
{
    /// <summary>Upper bound for one SMTP conversation, so a dead server cannot stall a caller.</summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(60);

    private readonly INotificationSettingsStore _store;
    private readonly ILogger<EmailSender> _logger;

    public EmailSender(INotificationSettingsStore store, ILogger<EmailSender> logger)
    {
        _store = store;
        _logger = logger;
    }

    public async Task<EmailSendResult> SendAsync(string subject, string htmlBody,
        IEnumerable<string>? recipients = null, IReadOnlyList<EmailAttachment>? attachments = null)
    {
        try
        {
            var settings = await _store.GetAsync<EmailSettings>("Email");
            if (settings is null)
                return Fail("E-mail settings are not configured — set them under Settings → Notifications.");
            if (string.IsNullOrWhiteSpace(settings.Host))
                return Fail("SMTP host is empty — set it under Settings → Notifications.");
            if (settings.Port is < 1 or > 65535)
                return Fail($"SMTP port {settings.Port} is not valid.");

            var from = ParseSender(settings);
            if (from is null)
                return Fail("Sender address is empty or not valid — set From address under Settings → Notifications.");

            // Explicit recipients win; none (null or only blanks) means the default list.
            var to = Clean(recipients);
            if (to.Count == 0) to = Clean(settings.DefaultRecipients);
            if (to.Count == 0)
                return Fail("No recipients: none were given and EmailSettings.DefaultRecipients is empty.");

            using var message = new MailMessage
            {
                From = from,
                Subject = subject ?? string.Empty,
                SubjectEncoding = Encoding.UTF8,
                Body = htmlBody ?? string.Empty,
                BodyEncoding = Encoding.UTF8,
                IsBodyHtml = true,
            };
            foreach (var address in to)
            {
                if (!MailAddress.TryCreate(address, out var parsed))
                    return Fail($"Recipient address '{address}' is not valid.");
                message.To.Add(parsed);
            }

            foreach (var a in attachments ?? Array.Empty<EmailAttachment>())
            {
                if (a is null) continue;
                var contentType = string.IsNullOrWhiteSpace(a.ContentType)
                    ? MediaTypeNames.Application.Octet
                    : a.ContentType;
                var fileName = string.IsNullOrWhiteSpace(a.FileName) ? "attachment" : a.FileName;
                // The MailMessage owns the stream and disposes it with the message.
                var attachment = new Attachment(
                    new MemoryStream(a.Content ?? Array.Empty<byte>(), writable: false), fileName, contentType);
                attachment.ContentDisposition!.FileName = fileName;
                message.Attachments.Add(attachment);
            }

            using var smtp = new SmtpClient(settings.Host.Trim(), settings.Port)
            {
                DeliveryMethod = SmtpDeliveryMethod.Network,
                EnableSsl = settings.UseSsl,
                UseDefaultCredentials = false,
                Credentials = string.IsNullOrWhiteSpace(settings.UserName)
                    ? null
                    : new NetworkCredential(settings.UserName.Trim(), settings.Password ?? string.Empty),
            };

            using var timeout = new CancellationTokenSource(SendTimeout);
            await smtp.SendMailAsync(message, timeout.Token);

            _logger.LogInformation("E-mail '{Subject}' sent to {Count} recipient(s) via {Host}:{Port}",
                subject, to.Count, settings.Host, settings.Port);
            return new EmailSendResult(true);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("E-mail '{Subject}' not sent: the SMTP server did not finish within {Seconds} s",
                subject, SendTimeout.TotalSeconds);
            return new EmailSendResult(false, $"SMTP send timed out after {SendTimeout.TotalSeconds:0} s.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "E-mail '{Subject}' could not be sent", subject);
            return new EmailSendResult(false, Describe(ex));
        }

        EmailSendResult Fail(string error)
        {
            _logger.LogWarning("E-mail '{Subject}' not sent: {Error}", subject, error);
            return new EmailSendResult(false, error);
        }
    }

    /// <summary>FromAddress, else UserName when that is an address; with FromName as display name.</summary>
    private static MailAddress? ParseSender(EmailSettings settings)
    {
        var address = !string.IsNullOrWhiteSpace(settings.FromAddress) ? settings.FromAddress : settings.UserName;
        if (string.IsNullOrWhiteSpace(address)) return null;
        var displayName = string.IsNullOrWhiteSpace(settings.FromName) ? null : settings.FromName.Trim();
        return MailAddress.TryCreate(address.Trim(), displayName, Encoding.UTF8, out var parsed) ? parsed : null;
    }

    /// <summary>Trimmed, non-blank, distinct (ignoring case) addresses.</summary>
    private static List<string> Clean(IEnumerable<string>? addresses) =>
        (addresses ?? Enumerable.Empty<string>())
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>The SMTP error including its inner cause (e.g. the socket or TLS error).</summary>
    private static string Describe(Exception ex)
    {
        var text = ex.Message;
        if (ex.InnerException is { } inner && !text.Contains(inner.Message, StringComparison.Ordinal))
            text += " — " + inner.Message;
        return text;
    }
}
