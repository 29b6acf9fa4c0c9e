namespace SqlServerHealthMonitor.Services;

/// <summary>Outcome of one <see cref="ITeamsSender.SendAsync"/> call; failures carry a message.</summary>
public sealed record TeamsResult(bool Success, string? ErrorMessage = null);
