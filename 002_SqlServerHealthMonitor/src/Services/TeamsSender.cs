using System.Text;
using System.Text.Json.Nodes;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Teams incoming-webhook client (typed HttpClient). Settings are loaded from the store key
/// "Teams" on every call. Posts a legacy Office 365 connector <c>MessageCard</c>:
/// <c>@type</c>, <c>@context</c>, <c>themeColor</c>, <c>summary</c>, <c>title</c>, <c>text</c> and
/// one section with the facts.
///
/// Transport only: the global <see cref="TeamsSettings.Enabled"/> switch is the callers' check.
/// Every failure comes back as an unsuccessful <see cref="TeamsResult"/>; nothing is thrown.
/// </summary>
public sealed class TeamsSender : ITeamsSender
{
    private readonly HttpClient _http;
    private readonly INotificationSettingsStore _store;
    private readonly ILogger<TeamsSender> _logger;

    public TeamsSender(HttpClient http, INotificationSettingsStore store, ILogger<TeamsSender> logger)
    {
        _http = http;
        _store = store;
        _logger = logger;
    }

    public async Task<TeamsResult> SendAsync(string title, string text, string themeColor,
        IDictionary<string, string>? facts = null, CancellationToken ct = default)
    {
        try
        {
            var settings = await _store.GetAsync<TeamsSettings>("Teams");
            if (settings is null)
                return Fail("Teams settings are not configured — set them under Settings → Notifications.");
            if (string.IsNullOrWhiteSpace(settings.WebhookUrl))
                return Fail("Teams webhook URL is empty — set it under Settings → Notifications.");
            if (!Uri.TryCreate(settings.WebhookUrl.Trim(), UriKind.Absolute, out var url)
                || (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
                return Fail("Teams webhook URL is not a valid http(s) URL.");

            var card = new JsonObject
            {
                ["@type"] = "MessageCard",
                ["@context"] = "https://schema.org/extensions",
                ["themeColor"] = (themeColor ?? string.Empty).Trim().TrimStart('#'),
                // Shown in notifications/activity feed; required by Teams when text is absent.
                ["summary"] = title ?? string.Empty,
                ["title"] = title ?? string.Empty,
                ["text"] = text ?? string.Empty,
            };
            if (facts is { Count: > 0 })
            {
                var factArray = new JsonArray();
                foreach (var (name, value) in facts)
                    factArray.Add(new JsonObject { ["name"] = name, ["value"] = value ?? string.Empty });
                card["sections"] = new JsonArray(new JsonObject { ["facts"] = factArray });
            }

            // A string body, so the request carries a Content-Length (some webhook endpoints and
            // proxies refuse chunked uploads).
            using var content = new StringContent(card.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(url, content, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Teams webhook rejected the message: HTTP {Status} — {Body}",
                    (int)response.StatusCode, body);
                return new TeamsResult(false, $"HTTP {(int)response.StatusCode}: {Truncate(body, 200)}");
            }
            // The legacy connector answers throttling and delivery errors with HTTP 200 and this
            // text instead of "1".
            if (body.TrimStart().StartsWith("Webhook message delivery failed", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Teams webhook did not deliver the message: {Body}", body);
                return new TeamsResult(false, Truncate(body, 200));
            }

            _logger.LogInformation("Teams message '{Title}' accepted", title);
            return new TeamsResult(true);
        }
        catch (Exception ex)
        {
            // The webhook URL is a secret, so it is not logged.
            _logger.LogWarning(ex, "Teams message '{Title}' could not be sent", title);
            return new TeamsResult(false, ex.Message);
        }

        TeamsResult Fail(string error)
        {
            _logger.LogWarning("Teams message '{Title}' not sent: {Error}", title, error);
            return new TeamsResult(false, error);
        }
    }

    private static string Truncate(string? s, int n) =>
        string.IsNullOrEmpty(s) ? string.Empty : (s.Length <= n ? s : s[..n] + "…");
}
