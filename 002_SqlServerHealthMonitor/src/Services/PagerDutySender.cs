/*
 * Sends trigger and resolve events to the PagerDuty Events API v2 by posting JSON with the
 * injected HttpClient. Every call first reloads the "PagerDuty" settings from the notification
 * settings store, so saved changes take effect on the next event. Missing settings or a blank
 * routing key stop the call before any request is made. The payload is an anonymous object whose
 * member names are already in the API's snake_case form, and it is posted to the configured
 * EventsUrl. Failures are returned as a PagerDutyResult with Success false and a message rather
 * than thrown. A success carries the dedup key, which the caller must keep to resolve the incident
 * later.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Services
{
    /// <summary>Underlying outcome of a single PagerDuty Events API call.</summary>
    public record PagerDutyResult(bool Success, string? ErrorMessage = null, string? IncidentDedupKey = null);

    /// <summary>
    /// PagerDuty Events API v2 client. Two operations:
    /// <list type="bullet">
    /// <item><c>TriggerAsync</c> — open a new incident keyed by <c>dedupKey</c>.</item>
    /// <item><c>ResolveAsync</c> — close an existing incident by sending a <c>resolve</c> event with the
    /// same dedup key.</item>
    /// </list>
    /// </summary>
    public class PagerDutySender : IPagerDutySender
    {
        private readonly HttpClient _http;
        private readonly INotificationSettingsStore _store;
        private readonly ILogger<PagerDutySender> _logger;

        public PagerDutySender(HttpClient http, INotificationSettingsStore store, ILogger<PagerDutySender> logger)
        {
            _http = http;
            _store = store;
            _logger = logger;
        }

        public async Task<PagerDutyResult> TriggerAsync(
            string summary,
            PagerDutySeverity severity,
            string source,
            string? dedupKey = null,
            IDictionary<string, object?>? customDetails = null,
            CancellationToken ct = default)
        {
            // The store returns null for an absent or unreadable row, and LoadSettingsAsync turns
            // that into an error message.
            var (settings, err) = await LoadSettingsAsync();
            if (settings is null) return new PagerDutyResult(false, err);

            // Default dedup key: a UUID ties every Trigger to its own incident.
            var key = string.IsNullOrWhiteSpace(dedupKey) ? $"sshm-{Guid.NewGuid():N}" : dedupKey;
            // The generated key is "sshm-" plus 32 hex digits, with no hyphens. The summary is
            // capped at 1024 characters plus an ellipsis, a blank source falls back to the
            // application name, and customDetails is passed through as given.
            var payload = new
            {
                routing_key    = settings.RoutingKey,
                event_action   = "trigger",
                dedup_key      = key,
                payload = new
                {
                    summary        = Truncate(summary, 1024),
                    severity       = SeverityString(severity),
                    source         = string.IsNullOrWhiteSpace(source) ? "SqlServerHealthMonitor" : source,
                    component      = "SqlServerHealthMonitor",
                    custom_details = customDetails,
                },
            };
            // The key in use, whether supplied or generated, is handed on so that a successful
            // result reports it back.
            return await PostAsync(settings.EventsUrl, payload, key, ct);
        }

        public async Task<PagerDutyResult> ResolveAsync(string dedupKey, CancellationToken ct = default)
        {
            // Checked before the settings load, so an empty key never reaches the store or the
            // network.
            if (string.IsNullOrWhiteSpace(dedupKey))
                return new PagerDutyResult(false, "dedup_key is required to resolve an incident.");

            var (settings, err) = await LoadSettingsAsync();
            if (settings is null) return new PagerDutyResult(false, err);

            var payload = new
            {
                routing_key  = settings.RoutingKey,
                event_action = "resolve",
                dedup_key    = dedupKey,
            };
            return await PostAsync(settings.EventsUrl, payload, dedupKey, ct);
        }

        /// <summary>
        /// Exactly one element of the returned pair is non-null: either usable settings or an error
        /// text for the result.
        /// </summary>
        private async Task<(PagerDutySettings? Settings, string? Error)> LoadSettingsAsync()
        {
            var settings = await _store.GetAsync<PagerDutySettings>("PagerDuty");
            if (settings is null) return (null, "PagerDuty settings are not configured.");
            if (string.IsNullOrWhiteSpace(settings.RoutingKey))
                return (null, "PagerDuty RoutingKey is empty — set it under Settings → Notifications.");
            return (settings, null);
        }

        private async Task<PagerDutyResult> PostAsync(string eventsUrl, object payload, string dedupKey, CancellationToken ct)
        {
            try
            {
                // A non-success status does not throw here, so it is checked explicitly below.
                // Network errors and cancellation do throw, and the catch turns them into a failed
                // result.
                var resp = await _http.PostAsJsonAsync(eventsUrl, payload, ct);
                if (!resp.IsSuccessStatusCode)
                {
                    var body = await resp.Content.ReadAsStringAsync(ct);
                    _logger.LogWarning(
                        "PagerDuty enqueue failed: HTTP {Status} — {Body}",
                        (int)resp.StatusCode, body);
                    // The log keeps the full response body, but the returned message carries at
                    // most 200 characters of it.
                    return new PagerDutyResult(false, $"HTTP {(int)resp.StatusCode}: {Truncate(body, 200)}");
                }
                _logger.LogInformation("PagerDuty event accepted for dedup_key {DedupKey}", dedupKey);
                return new PagerDutyResult(true, null, dedupKey);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PagerDuty request failed");
                return new PagerDutyResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Any value not listed, for example an undefined cast integer, is sent as "warning".
        /// </summary>
        private static string SeverityString(PagerDutySeverity s) => s switch
        {
            PagerDutySeverity.Critical => "critical",
            PagerDutySeverity.Error    => "error",
            PagerDutySeverity.Warning  => "warning",
            PagerDutySeverity.Info     => "info",
            _                          => "warning",
        };

        /// <summary>
        /// Null or empty input gives an empty string. Longer input keeps its first n characters
        /// plus "…", so a 250-character body cut at 200 becomes 201 characters.
        /// </summary>
        private static string Truncate(string? s, int n) =>
            string.IsNullOrEmpty(s) ? string.Empty : (s.Length <= n ? s : s[..n] + "…");
    }
}
