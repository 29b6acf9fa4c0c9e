/*
 * Keeps typed per-channel notification settings as camelCase JSON, encrypted through the protector
 * and keyed by channel name in NotificationConfigEntries. GetAsync reads the row untracked,
 * decrypts it and deserializes it, and returns null instead of throwing when the row, the blob or
 * the decrypted text is empty, or when deserialization fails. SaveAsync serializes and encrypts
 * first, then upserts the row with a UTC timestamp and author. GetMetadataAsync returns only those
 * stamps for every channel and decrypts nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using System.Text.Json;

namespace SqlServerHealthMonitor.Services
{
    /// <summary>
    /// EF-backed implementation of <see cref="INotificationSettingsStore"/>. Reads / writes one
    /// row per channel in <c>NotificationConfig</c>, encrypting the JSON blob with
    /// <see cref="INotificationSecretProtector"/>.
    ///
    /// Last-write-wins on save.
    /// </summary>
    public class NotificationSettingsStore : INotificationSettingsStore
    {
        /// <summary>
        /// One shared instance, so SaveAsync writes the same property names that GetAsync reads;
        /// case-insensitive matching also binds JSON whose names differ only in casing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
        };

        private readonly MonitoringDbContext _context;
        private readonly INotificationSecretProtector _protector;
        private readonly ILogger<NotificationSettingsStore> _logger;

        public NotificationSettingsStore(
            MonitoringDbContext context,
            INotificationSecretProtector protector,
            ILogger<NotificationSettingsStore> logger)
        {
            _context = context;
            _protector = protector;
            _logger = logger;
        }

        public async Task<T?> GetAsync<T>(string channel) where T : class, new()
        {
            var row = await _context.NotificationConfigEntries
                .AsNoTracking()
                .FirstOrDefaultAsync(e => e.Channel == channel);
            // A missing row and a row with an empty blob both come back as "not configured".
            if (row is null || string.IsNullOrEmpty(row.EncryptedJson)) return null;

            var json = _protector.Unprotect(row.EncryptedJson);
            // An empty decrypted result is treated the same way as an absent row.
            if (string.IsNullOrEmpty(json)) return null;

            try
            {
                // This can also return null, for example when the stored JSON is the literal null.
                return JsonSerializer.Deserialize<T>(json, JsonOpts);
            }
            catch (Exception ex)
            {
                // Bad JSON is logged and swallowed, so callers see the same null they would get
                // for an unconfigured channel.
                _logger.LogError(ex, "Failed to deserialize notification settings for channel {Channel}", channel);
                return null;
            }
        }

        public async Task SaveAsync<T>(string channel, T settings, string updatedBy) where T : class
        {
            // Serialization and encryption run before any database work, so an exception here
            // leaves the table unchanged.
            var json = JsonSerializer.Serialize(settings, JsonOpts);
            var cipher = _protector.Protect(json);

            // This query is tracked, unlike the reads, so changes to an existing row are picked up
            // by SaveChangesAsync.
            var row = await _context.NotificationConfigEntries
                .FirstOrDefaultAsync(e => e.Channel == channel);

            if (row is null)
            {
                row = new NotificationConfigEntry { Channel = channel };
                _context.NotificationConfigEntries.Add(row);
            }
            row.EncryptedJson = cipher;
            row.UpdatedAt = DateTime.UtcNow;
            // A null author is stored as "(unknown)", never as null.
            row.UpdatedBy = updatedBy ?? "(unknown)";

            await _context.SaveChangesAsync();
        }

        public async Task<Dictionary<string, (DateTime UpdatedUtc, string UpdatedBy)>> GetMetadataAsync()
        {
            // Keyed by Channel; ToDictionaryAsync throws if two rows share a channel value.
            return await _context.NotificationConfigEntries
                .AsNoTracking()
                .ToDictionaryAsync(
                    r => r.Channel,
                    r => (r.UpdatedAt, r.UpdatedBy));
        }
    }
}
