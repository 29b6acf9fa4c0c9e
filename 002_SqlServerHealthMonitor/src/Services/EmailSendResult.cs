namespace SqlServerHealthMonitor.Services;

/// <summary>Outcome of one <see cref="IEmailSender.SendAsync"/> call; failures carry a message.</summary>
public sealed record EmailSendResult(bool Success, string? ErrorMessage = null);
