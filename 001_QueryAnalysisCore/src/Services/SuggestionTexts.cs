/*
 * Fills the display texts of suggestions, and a score-based recommendation, from an embedded
 * resource set by culture. Every lookup goes through Lookup, which returns null for a missing or
 * empty entry, so each caller keeps a fallback: the suggestion's own text or a built-in English
 * sentence. The overloads without a culture use the current UI culture.
 */
using System.Globalization;
using System.Resources;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

public static class SuggestionTexts
{
    private static readonly ResourceManager Resources =
        new("QueryAnalysis.Core.Resources.SuggestionText", typeof(SuggestionTexts).Assembly);

    public static void Localize(IEnumerable<QueryOptimizationSuggestion> suggestions)
    {
        Localize(suggestions, CultureInfo.CurrentUICulture);
    }

    public static void Localize(IEnumerable<QueryOptimizationSuggestion> suggestions, CultureInfo culture)
    {
        if (suggestions == null) return;

        foreach (var suggestion in suggestions)
        {
            // Keys come from Slug, so the category "Index Usage" looks up "Category_IndexUsage".
            // Category, Priority and EstimatedImpact must be non-null. Priority and impact share
            // the Level_ keys.
            suggestion.CategoryDisplay = Lookup($"Category_{Slug(suggestion.Category)}", culture) ?? suggestion.Category;
            suggestion.PriorityDisplay = Lookup($"Level_{Slug(suggestion.Priority)}", culture) ?? suggestion.Priority;
            suggestion.ImpactDisplay = Lookup($"Level_{Slug(suggestion.EstimatedImpact)}", culture)
                                       ?? suggestion.EstimatedImpact;

            // Without a key, only the three display fields are localized; title, description and
            // action stay as given.
            if (string.IsNullOrEmpty(suggestion.Key)) continue;

            // One array serves all three templates, so each template's placeholders index the same
            // arguments.
            var arguments = suggestion.Arguments.ToArray();
            suggestion.Title = Format($"{suggestion.Key}_Title", culture, arguments) ?? suggestion.Title;
            suggestion.Description = Format($"{suggestion.Key}_Description", culture, arguments) ?? suggestion.Description;
            suggestion.RecommendedAction = Format($"{suggestion.Key}_Action", culture, arguments)
                                           ?? suggestion.RecommendedAction;
        }
    }

    public static string RatingLabel(string category)
    {
        return RatingLabel(category, CultureInfo.CurrentUICulture);
    }

    public static string RatingLabel(string category, CultureInfo culture)
    {
        return Lookup($"Rating_{Slug(category)}", culture) ?? category;
    }

    public static string OverallRecommendation(double score)
    {
        return OverallRecommendation(score, CultureInfo.CurrentUICulture);
    }

    public static string OverallRecommendation(double score, CultureInfo culture)
    {
        // A score of 80 and above is good, 60 up to 80 is moderate, and anything lower is
        // significant. So 72.5 picks Recommendation_Moderate, while NaN fails both tests and picks
        // significant.
        var (key, fallback) = score >= 80
            ? ("Recommendation_Good", "This query is performing well. Minor optimizations may still be beneficial.")
            : score >= 60
                ? ("Recommendation_Moderate", "This query has moderate performance issues. Review the suggested optimizations.")
                : ("Recommendation_Significant", "This query has significant performance issues. Immediate optimization is recommended.");
        return Lookup(key, culture) ?? fallback;
    }

    /// <summary>
    /// A missing resource set is caught and read as no entry, and an empty string counts as missing
    /// too.
    /// </summary>
    public static string? Lookup(string name, CultureInfo culture)
    {
        try
        {
            var value = Resources.GetString(name, culture);
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch (MissingManifestResourceException)
        {
            return null;
        }
    }

    private static string? Format(string name, CultureInfo culture, object[] arguments)
    {
        var template = Lookup(name, culture);
        if (template == null) return null;
        // With no arguments the template is returned unformatted, so any braces in it stay
        // literal.
        if (arguments.Length == 0) return template;

        try
        {
            // Placeholders that don't fit the arguments throw FormatException, which becomes null
            // so the caller falls back.
            return string.Format(culture, template, arguments);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps only letters and digits, so "High-Priority" becomes "HighPriority".
    /// </summary>
    private static string Slug(string value)
    {
        return new string(value.Where(char.IsLetterOrDigit).ToArray());
    }
}
