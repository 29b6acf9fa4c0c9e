using System.Globalization;
using System.Resources;

namespace SqlServerHealthMonitor.Services
{
    /// <summary>
    /// Tiny helper that resolves a notification template key
    /// (<c>Notify.Alert.Subject.SchemaDrift</c>, …) against the shared .resx,
    /// using the recipient's <see cref="CultureInfo"/>, so outbound
    /// notifications go out in the recipient's preferred language and not
    /// the admin's UI culture.
    ///
    /// Design notes:
    /// - Keys live in Resources/SharedResource.resx.
    /// - <see cref="Get"/> is for raw one-liners without placeholders;
    ///   <see cref="Format"/> applies numbered <c>{0}</c>, <c>{1}</c> args.
    /// - When a key is missing from the resource file the helper returns the
    ///   key itself — that way an admin sees the literal key in the message
    ///   instead of a blank subject and can fix the .resx.
    /// - Reuses the same ResourceManager instance for all cultures.
    /// </summary>
    public static class NotificationTexts
    {
        /// <summary>
        /// One static manager serves every culture, falling back from the requested culture through
        /// its parents to the neutral .resx.
        /// </summary>
        private static readonly ResourceManager Resources =
            new("SqlServerHealthMonitor.Resources.SharedResource",
                typeof(NotificationTexts).Assembly);

        /// <summary>
        /// Look up a template by key. Returns the key itself when missing
        /// (so admins notice the broken template instead of an empty subject).
        /// </summary>
        public static string Get(string key, CultureInfo culture)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            try
            {
                // GetString returns null when no culture in the fallback chain has the key, so the
                // key comes back.
                var s = Resources.GetString(key, culture);
                return string.IsNullOrEmpty(s) ? key : s;
            }
            catch (MissingManifestResourceException)
            {
                // Thrown when even the neutral resources cannot be found; handled like a missing
                // key.
                return key;
            }
        }

        /// <summary>
        /// Lookup + composite format with the supplied culture. Caller passes
        /// numbered placeholders ({0}, {1}, …) and matching args.
        /// </summary>
        public static string Format(string key, CultureInfo culture, params object?[] args)
        {
            var template = Get(key, culture);
            // Without args the template is returned unformatted, so escaped braces such as {{ stay
            // doubled.
            if (args.Length == 0) return template;
            try
            {
                // The culture also drives number formatting, e.g. 1234.5 becomes "1.234,5" under
                // de-DE.
                return string.Format(culture, template, args);
            }
            catch (FormatException)
            {
                // Bad template (mismatched {n}) — return raw template so admins
                // see the broken text rather than a stack-trace-shaped exception.
                return template;
            }
        }
    }
}
