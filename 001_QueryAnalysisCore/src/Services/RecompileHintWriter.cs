using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Adds an OPTION (RECOMPILE) query hint to a SELECT statement using ScriptDom. Returns a
/// regenerated, formatted script when the hint could be added, or null when it could not
/// (dynamic SQL such as EXEC(..), non-SELECT entry points, anything the parser binding does not
/// cover).
/// </summary>
public static class RecompileHintWriter
{
    /// <summary>
    /// Parse <paramref name="sql"/>, attach OPTION (RECOMPILE) to its SELECT statements, and
    /// regenerate the script. A SELECT that already carries a recompile hint is left as it is.
    /// Returns null when the text is not a parseable SELECT.
    /// </summary>
    public static string? AddRecompile(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return null;

        TSqlFragment? fragment;
        IList<ParseError> errors;
        try
        {
            // Constructing the parser or reading the text may throw, so this sits inside the try
            // and any exception becomes null.
            var parser = new TSql170Parser(initialQuotedIdentifiers: true);
            using var reader = new StringReader(sql);
            fragment = parser.Parse(reader, out errors);
        }
        catch (Exception)
        {
            return null;
        }

        // Any parse error means no rewrite, even if part of the tree parsed.
        if (fragment == null || errors.Count > 0)
            return null;

        var visitor = new RecompileVisitor();
        fragment.Accept(visitor);
        // Changed is set only by a SelectStatement visit, so a script with no SELECT returns null.
        // Changed is also true when the hint was already there, so such input still comes back
        // reformatted rather than null.
        if (!visitor.Changed)
            return null;   // not a parseable SELECT

        try
        {
            // This layout is close to, but not the same as, SqlFormatter's options, so both paths
            // give somewhat different text for the same query.
            var generator = new Sql170ScriptGenerator(new SqlScriptGeneratorOptions
            {
                KeywordCasing = KeywordCasing.Uppercase,
                IncludeSemicolons = true,
                IndentationSize = 4,
                NewLineBeforeFromClause = true,
                NewLineBeforeWhereClause = true,
                NewLineBeforeOrderByClause = true
            });
            generator.GenerateScript(fragment, out var formatted);
            return string.IsNullOrWhiteSpace(formatted) ? null : formatted;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private sealed class RecompileVisitor : TSqlFragmentVisitor
    {
        public bool Changed { get; private set; }

        /// <summary>
        /// Returns without calling base, so SELECT statements nested inside this one are not
        /// visited.
        /// </summary>
        public override void Visit(SelectStatement node)
        {
            // Idempotent: skip a statement that already carries a RECOMPILE hint.
            if (node.OptimizerHints.Any(h =>
                    (h is LiteralOptimizerHint lit && lit.HintKind == OptimizerHintKind.Recompile) ||
                     h.HintKind == OptimizerHintKind.Recompile))
            {
                // Treated as a success so an already-hinted query still returns text and is not
                // reported as unsupported.
                Changed = true;     // nothing to add, but not a failure
                return;
            }

            node.OptimizerHints.Add(new OptimizerHint { HintKind = OptimizerHintKind.Recompile });
            Changed = true;
        }
    }
}
