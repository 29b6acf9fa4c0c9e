using System.Globalization;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// The culture notifications are rendered in — one setting for every recipient, not a
/// per-user preference.
/// </summary>
public static class NotificationCulture
{
    /// <summary>
    /// The culture used when neither the configured value nor the process culture names a
    /// supported language.
    /// </summary>
    public const string Fallback = "de";

    /// <summary>
    /// Picker options — "de" / "en".
    /// </summary>
    public static readonly string[] Supported = { "de", "en" };

    /// <summary>
    /// The culture a notification is rendered in. Order: the configured value if it names a
    /// supported language; otherwise the process culture, but only if its language is
    /// supported; otherwise "de".
    /// </summary>
    public static CultureInfo Resolve(string? configured)
        => Resolve(configured, CultureInfo.CurrentUICulture);

    /// <summary>Testable core: the caller supplies the "process" culture.</summary>
    public static CultureInfo Resolve(string? configured, CultureInfo processCulture)
    {
        // A configured value wins only if its first two letters name a supported language; "fr"
        // falls through to the process culture.
        var match = Match(configured);
        if (match is not null)
            return CultureInfo.GetCultureInfo(match);

        // The process culture is null-tolerant; for example "en-US" gives "en", while "ja-JP"
        // gives no match and falls back to "de".
        var fromProcess = Match(processCulture?.Name);
        return CultureInfo.GetCultureInfo(fromProcess ?? Fallback);
    }

    /// <summary>The supported language a culture name refers to, or null.</summary>
    private static string? Match(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        var candidate = name.Trim();
        // A one-letter name is compared whole and can never match a two-letter entry.
        var twoLetter = candidate.Length >= 2 ? candidate[..2] : candidate;

        // Only the first two letters count ("de-DE" → "de").
        return Supported.FirstOrDefault(s => string.Equals(s, twoLetter, StringComparison.OrdinalIgnoreCase));
    }
}
