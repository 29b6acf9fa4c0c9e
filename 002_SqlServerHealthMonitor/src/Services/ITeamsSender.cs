namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Transport-only seam for sending Teams webhook messages.
/// </summary>
public interface ITeamsSender
{
    /// <summary>
    /// Only the facts dictionary and the token are optional.
    /// </summary>
    Task<TeamsResult> SendAsync(string title, string text, string themeColor,
        IDictionary<string, string>? facts = null, CancellationToken ct = default);
}
