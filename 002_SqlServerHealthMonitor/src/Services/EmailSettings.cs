namespace SqlServerHealthMonitor.Services;

/// <summary>
/// E-mail channel settings, stored under the key "Email" by <see cref="INotificationSettingsStore"/>
/// (the whole JSON, Password included, is encrypted by the store).
/// </summary>
public class EmailSettings
{
    /// <summary>Global switch for the channel. A missing settings row also counts as enabled.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Used when a send names no recipients of its own.</summary>
    public List<string> DefaultRecipients { get; set; } = new();

    /// <summary>SMTP server host name or address.</summary>
    public string Host { get; set; } = string.Empty;

    public int Port { get; set; } = 587;

    /// <summary>
    /// STARTTLS on the plain SMTP connection (System.Net.Mail's EnableSsl). Implicit TLS
    /// ("SMTPS", usually port 465) is not supported by System.Net.Mail; use 587 or 25.
    /// </summary>
    public bool UseSsl { get; set; } = true;

    /// <summary>SMTP AUTH user; blank means no authentication.</summary>
    public string UserName { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    /// <summary>Sender address; blank falls back to <see cref="UserName"/> if that is an address.</summary>
    public string FromAddress { get; set; } = string.Empty;

    /// <summary>Sender display name.</summary>
    public string FromName { get; set; } = "SQL Server Health Monitor";
}
