namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Read/write surface for the notification channel settings rows — one typed read and one typed
/// write per channel, under a single shared contract.
/// </summary>
public interface INotificationSettingsStore
{
    /// <summary>Reads the settings for <paramref name="channel"/>.</summary>
    Task<T> GetAsync<T>(string channel) where T : class, new();

    /// <summary>Saves the settings for <paramref name="channel"/>.</summary>
    Task SaveAsync<T>(string channel, T settings, string? updatedBy) where T : class;

    /// <summary>Channel → (<c>UpdatedUtc</c>, <c>UpdatedBy</c>) for the admin page's
    /// "last updated by ... on ..." line.</summary>
    Task<Dictionary<string, (DateTime UpdatedUtc, string UpdatedBy)>> GetMetadataAsync();
}
