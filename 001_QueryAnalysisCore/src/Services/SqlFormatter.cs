using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Provides SQL formatting. <see cref="Format"/> re-generates standard, indented SQL from a
/// parsed tree with ScriptDom's SQL170 script generator (uppercase keywords, one clause per line,
/// four-space indent).
/// </summary>
public static class SqlFormatter
{
    #region Format
    /// <summary>
    /// Regenerates <paramref name="sql"/> from its ScriptDom tree as standard multi-line SQL
    /// (uppercase keywords, clause-per-line, four-space indentation). Returns the input unchanged
    /// when it is blank or does not parse cleanly, so the caller never loses a query the parser
    /// could not handle.
    /// </summary>
    public static string Format(string sql)
    {
        // Null input returns an empty string, so callers never get null back.
        if (string.IsNullOrWhiteSpace(sql))
            return sql ?? string.Empty;

        try
        {
            var parser = new TSql170Parser(initialQuotedIdentifiers: true);
            using var reader = new StringReader(sql);
            var fragment = parser.Parse(reader, out var errors);
            // Any parse error returns the caller's original text untouched, not partly formatted
            // text.
            if (fragment == null || errors.Count > 0)
                return sql;

            var generator = new Sql170ScriptGenerator(Options());
            generator.GenerateScript(fragment, out var formatted);
            // Trimmed so that CanFormat's comparison is not thrown off by leading or trailing
            // blank lines.
            return string.IsNullOrWhiteSpace(formatted) ? sql : formatted.Trim();
        }
        catch
        {
            return sql;
        }
    }

    /// <summary>Whether <paramref name="sql"/> parses and re-formats to something different.</summary>
    public static bool CanFormat(string sql)
    {
        // False both for text that will not parse (Format returns it unchanged) and for text
        // already in this layout, so a caller cannot tell those two cases apart.
        return !string.IsNullOrWhiteSpace(sql) &&
               !string.Equals(Format(sql).Trim(), sql.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Generator options: uppercase keywords, statement semicolons, one clause per line with a
    /// four-space indent.
    /// </summary>
    private static SqlScriptGeneratorOptions Options() => new()
    {
        KeywordCasing = KeywordCasing.Uppercase,
        IncludeSemicolons = true,
        IndentationSize = 4,
        AlignClauseBodies = false,
        AsKeywordOnOwnLine = false,
        NewLineBeforeFromClause = true,
        NewLineBeforeWhereClause = true,
        NewLineBeforeGroupByClause = true,
        NewLineBeforeHavingClause = true,
        NewLineBeforeOrderByClause = true,
        NewLineBeforeJoinClause = true,
        NewLineBeforeOutputClause = true,
        NewLineBeforeOpenParenthesisInMultilineList = true,
        NewLineBeforeCloseParenthesisInMultilineList = true,
    };
    #endregion
}
