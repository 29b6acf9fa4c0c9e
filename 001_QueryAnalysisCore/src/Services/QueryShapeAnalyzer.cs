/*
 * Parses T-SQL text with the ScriptDom parser and turns the first SELECT statement into two views.
 * One view lists the output columns and where each comes from; the other is a tree of query
 * blocks: the statement, its CTEs, set-operation branches, derived tables and subqueries. Analyze
 * runs the steps in order: parse, find the SELECT, collect CTE names, then build the block tree
 * and the output columns. The CTE-name set is passed to every helper, so each one can tag
 * references to CTEs. A per-query Scope maps FROM names and aliases to sources, and column lineage
 * is resolved through that Scope.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Structural analysis of a SELECT statement using SQL Server's native T-SQL parser
/// (Microsoft.SqlServer.TransactSql.ScriptDom).
///
/// Parse what can be parsed accurately, and report EXACTLY what could not (never a confident guess).
/// A source column is only reported as resolved when its qualifier maps to a real table reference in
/// the query's own FROM list; unqualified multi-source columns are reported as unresolved rather than guessed.
/// </summary>
public static class QueryShapeAnalyzer
{
    /// <summary>
    /// A new parser is built for each call. Quoted identifiers are on, so "double-quoted" text
    /// parses as an identifier, not a string literal.
    /// </summary>
    private static TSqlParser Parser() => new TSql170Parser(initialQuotedIdentifiers: true);

    public static QueryShape Analyze(string sql)
    {
        // Blank input fails at once, without calling the parser.
        if (string.IsNullOrWhiteSpace(sql))
        {
            return new QueryShape { ParseSucceeded = false, ParseError = "Empty query." };
        }

        TSqlFragment fragment;
        IList<ParseError> errors;
        try
        {
            var parser = Parser();
            using var reader = new StringReader(sql);
            // Syntax problems come back through the errors list rather than as exceptions. The
            // catch only covers failures thrown by the parser itself.
            fragment = parser.Parse(reader, out errors);
        }
        catch (System.Exception ex)
        {
            return new QueryShape { ParseSucceeded = false, ParseError = ex.Message };
        }

        // Any parse error fails the whole analysis, even when a fragment was returned. Only the
        // first error is reported, prefixed with its line.
        if (fragment == null || errors.Count > 0)
        {
            var first = errors.Count > 0 ? errors[0] : null;
            return new QueryShape
            {
                ParseSucceeded = false,
                ParseError = first == null ? "The query could not be parsed." : $"Line {first.Line}: {first.Message}",
            };
        }

        var select = FindOutermostSelect(fragment);
        if (select == null)
        {
            // The text parsed, but the batch has no SELECT statement, so no tree or columns are
            // produced.
            return new QueryShape { ParseSucceeded = true, ParseError = "No SELECT statement found.", Root = null };
        }

        // CTE names are gathered first because both the block tree and the column scope use them
        // to tell CTE references from base tables.
        var cteNames = CteNames(select);
        var root = BuildBlock(select, cteNames);
        var outputs = OutputColumnsOf(select, cteNames);

        return new QueryShape { ParseSucceeded = true, OutputColumns = outputs, Root = root };
    }

    /// <summary>The outermost SELECT — first in document order.</summary>
    private static SelectStatement FindOutermostSelect(TSqlFragment fragment)
    {
        // ScriptDom visits a parent node before its children, and nodes in source order. So the
        // first SelectStatement the visitor meets is the one returned.
        var finder = new FirstSelectFinder();
        fragment.Accept(finder);
        return finder.Select;
    }

    private static HashSet<string> CteNames(SelectStatement select)
    {
        var names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // A missing WITH clause gives an empty set. Matching ignores case, and duplicate names
        // collapse into one entry.
        foreach (var cte in select.WithCtesAndXmlNamespaces?.CommonTableExpressions ?? new List<CommonTableExpression>())
        {
            var name = cte.ExpressionName?.Value;
            if (!string.IsNullOrEmpty(name))
            {
                names.Add(name);
            }
        }
        return names;
    }

    // ---------- Output columns ----------

    private static List<QueryOutputColumn> OutputColumnsOf(SelectStatement select, HashSet<string> cteNames)
    {
        // For UNION/EXCEPT/INTERSECT, columns come from the first branch only, matching how T-SQL
        // names a set operation's result columns.
        var querySpec = FirstQuerySpecification(select.QueryExpression);
        if (querySpec == null)
        {
            return new List<QueryOutputColumn>();
        }

        // Scope is built only from this first specification's FROM. A query without FROM, such as
        // SELECT 1, leaves it empty, so unqualified columns resolve to nothing.
        var scope = new Scope(cteNames);
        if (querySpec.FromClause != null)
        {
            foreach (var tableRef in querySpec.FromClause.TableReferences)
            {
                scope.AddFrom(tableRef);
            }
        }

        var outputs = new List<QueryOutputColumn>();
        // Ordinals are 1-based and count every select element, stars included.
        var ordinal = 0;
        foreach (var element in querySpec.SelectElements)
        {
            ordinal++;
            outputs.Add(Describe(element, ordinal, scope));
        }
        return outputs;
    }

    private static QueryOutputColumn Describe(SelectElement element, int ordinal, Scope scope)
    {
        // SELECT * / SELECT t.* — a wildcard carries no column name; labelled, never guessed.
        if (element is SelectStarExpression star)
        {
            // Only the last identifier is kept, so dbo.Orders.* yields qualifier Orders. An
            // unknown qualifier still fills SourceAlias, but SourceTable stays null.
            var qualifier = star.Qualifier?.Identifiers?.LastOrDefault()?.Value;
            var resolved = qualifier == null ? null : scope.Resolve(qualifier);
            return new QueryOutputColumn
            {
                Ordinal = ordinal,
                Name = qualifier == null ? "*" : qualifier + ".*",
                Origin = QueryColumnOrigin.Star,
                SourceAlias = qualifier,
                SourceTable = resolved?.Name,
                SourceIsDerived = resolved?.IsDerived ?? false,
            };
        }

        // Element types other than star and scalar, such as a variable assignment SELECT @v = x,
        // get a fixed placeholder with no lineage.
        if (element is not SelectScalarExpression scalar)
        {
            return new QueryOutputColumn { Ordinal = ordinal, Name = "(expression)", Origin = QueryColumnOrigin.Expression };
        }

        var name = scalar.ColumnName?.Value; // AS alias, informational only

        // A bare column reference (schema.t.c / t.c / c) — the precise case.
        if (scalar.Expression is ColumnReferenceExpression columnRef)
        {
            var identifiers = columnRef.MultiPartIdentifier?.Identifiers;
            var column = identifiers?.LastOrDefault()?.Value ?? "?";
            // The qualifier is the identifier just before the column. For s.o.Id the identifiers
            // are [s, o, Id], so the column is Id and the qualifier is o. For a bare Id the
            // qualifier is null and SingleSource decides: FROM Orders resolves to Orders, but with
            // a join it returns null and the column is marked Unresolved.
            var qualifier = identifiers != null && identifiers.Count >= 2 ? identifiers[identifiers.Count - 2].Value : null;
            var resolved = qualifier != null ? scope.Resolve(qualifier) : scope.SingleSource();

            return new QueryOutputColumn
            {
                Ordinal = ordinal,
                Name = name ?? column,
                Origin = resolved == null ? QueryColumnOrigin.Unresolved : QueryColumnOrigin.Column,
                SourceTable = resolved?.Name,
                SourceColumn = column,
                SourceAlias = qualifier,
                SourceIsDerived = resolved?.IsDerived ?? false,
            };
        }

        // Anything computed/windowed/conditional/nested/subqueried. Kind first,
        // then the source lineage by collecting every column reference inside.
        var kind = Classify(scalar.Expression);
        // When the expression is a scalar subquery, Inputs stays empty; that query appears instead
        // as a Subquery block built by ChildBlocksOf.
        return new QueryOutputColumn
        {
            Ordinal = ordinal,
            Name = name ?? "(expression)",
            Origin = QueryColumnOrigin.Expression,
            Expression = Render(scalar.Expression),
            ExpressionKind = kind,
            Inputs = kind == QueryExpressionKind.Subquery
                ? new List<QueryColumnSource>() // the inner query is its own tree, not flattened in here
                : InputsOf(scalar.Expression, scope),
        };
    }

    /// <summary>
    /// Order matters here. OVER is tested before the aggregate name, so SUM(x) OVER (...) counts as
    /// WindowFunction. Parentheses and unary operators take the kind of their inner expression:
    /// -(a+b) is Arithmetic, and (col) falls through to Other.
    /// </summary>
    private static QueryExpressionKind Classify(ScalarExpression expression) => expression switch
    {
        FunctionCall call when call.OverClause != null => QueryExpressionKind.WindowFunction,
        FunctionCall call when IsAggregate(call) => QueryExpressionKind.Aggregate,
        FunctionCall => QueryExpressionKind.Function,
        SearchedCaseExpression or SimpleCaseExpression => QueryExpressionKind.Case,
        CastCall or ConvertCall => QueryExpressionKind.Conversion,
        BinaryExpression => QueryExpressionKind.Arithmetic,
        ScalarSubquery => QueryExpressionKind.Subquery,
        Literal => QueryExpressionKind.Constant,
        ParenthesisExpression paren when paren.Expression != null => Classify(paren.Expression),
        UnaryExpression unary when unary.Expression != null => Classify(unary.Expression),
        _ => QueryExpressionKind.Other,
    };

    /// <summary>
    /// Aggregates are recognised by function name alone, compared without regard to case.
    /// </summary>
    private static bool IsAggregate(FunctionCall call)
        => call.FunctionName?.Value != null && AggregateNames.Contains(call.FunctionName.Value);

    private static readonly HashSet<string> AggregateNames = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "SUM", "COUNT", "COUNT_BIG", "MIN", "MAX", "AVG", "STDEV", "STDEVP", "VAR", "VARP", "STRING_AGG", "CHECKSUM_AGG", "GROUPING",
    };

    /// <summary>
    /// Builds the deduplicated input list for a computed column. Each reference is resolved with
    /// the same Scope rules Describe uses for bare columns.
    /// </summary>
    private static List<QueryColumnSource> InputsOf(ScalarExpression expression, Scope scope)
    {
        var collector = new ColumnRefCollector();
        // The collector does not descend into scalar subqueries, so their columns never appear as
        // inputs here.
        expression.Accept(collector);

        var inputs = new List<QueryColumnSource>();
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var columnRef in collector.Columns)
        {
            var identifiers = columnRef.MultiPartIdentifier?.Identifiers;
            if (identifiers == null || identifiers.Count == 0)
            {
                continue;
            }
            // References with no final identifier or an empty name are dropped.
            var column = identifiers[identifiers.Count - 1].Value ?? string.Empty;
            if (column.Length == 0)
            {
                continue;
            }
            var qualifier = identifiers.Count >= 2 ? identifiers[identifiers.Count - 2].Value : null;
            var resolved = qualifier != null ? scope.Resolve(qualifier) : scope.SingleSource();

            // The dedup key prefers the resolved source name, then the qualifier, then "?". If o
            // aliases Orders, o.Id + Orders.Id both give the key Orders.Id; only the first is
            // kept, with alias o. An unresolved bare Id gets the key ?.Id.
            var key = (resolved?.Name ?? qualifier ?? "?") + "." + column;
            if (!seen.Add(key))
            {
                continue;
            }

            inputs.Add(new QueryColumnSource
            {
                ColumnName = column,
                TableName = resolved?.Name,
                Alias = qualifier,
                IsDerived = resolved?.IsDerived ?? false,
                Resolved = resolved != null,
            });
        }
        return inputs;
    }

    private static string Render(TSqlFragment fragment)
    {
        try
        {
            // Generator options give uppercase keywords and no semicolons, so the rendered text
            // can be shown on one line.
            var generator = new Sql170ScriptGenerator(new SqlScriptGeneratorOptions
            {
                KeywordCasing = KeywordCasing.Uppercase,
                IncludeSemicolons = false,
                AlignClauseBodies = false,
            });
            generator.GenerateScript(fragment, out var sql);
            // Line breaks become spaces before trimming. Empty output becomes null, not an empty
            // string.
            var text = sql?.Replace("\r", " ").Replace("\n", " ").Trim();
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            // Collapse any run of whitespace to a single space so output reads naturally.
            while (text.Contains("  "))
            {
                // One Replace pass turns four spaces into two, so the loop repeats until no double
                // space is left.
                text = text.Replace("  ", " ");
            }
            return text;
        }
        catch
        {
            return null; // Display text only — an analysis result never depends on rendering succeeding.
        }
    }

    // ---------- Query block tree ----------

    private static QueryBlock BuildBlock(SelectStatement select, HashSet<string> cteNames)
    {
        // Child order is fixed: CTEs in declaration order, then the main query's own children.
        var children = new List<QueryBlock>();
        foreach (var cte in select.WithCtesAndXmlNamespaces?.CommonTableExpressions ?? new List<CommonTableExpression>())
        {
            children.Add(new QueryBlock
            {
                Kind = QueryBlockKind.Cte,
                Name = cte.ExpressionName?.Value ?? "(unnamed CTE)",
                StartLine = cte.StartLine,
                Sources = SourcesOf(cte.QueryExpression, cteNames),
                Children = ChildBlocksOf(cte.QueryExpression, cteNames),
            });
        }
        children.AddRange(ChildBlocksOf(select.QueryExpression, cteNames));

        return new QueryBlock
        {
            Kind = QueryBlockKind.Statement,
            Name = "SELECT",
            StartLine = select.StartLine,
            Sources = SourcesOf(select.QueryExpression, cteNames),
            Children = children,
        };
    }

    /// <summary>Derived tables, set-operation branches, and subqueries hanging off a query expression.</summary>
    private static List<QueryBlock> ChildBlocksOf(QueryExpression expression, HashSet<string> cteNames)
    {
        // A null expression gives an empty list, so callers can pass through optional parts
        // without checking.
        var blocks = new List<QueryBlock>();
        if (expression == null)
        {
            return blocks;
        }

        if (expression is BinaryQueryExpression binary)
        {
            // Each non-null branch becomes its own block. A branch that is itself a set operation
            // recurses, which yields nested SetOperationPart blocks.
            foreach (var part in new[] { binary.FirstQueryExpression, binary.SecondQueryExpression })
            {
                if (part != null)
                {
                    blocks.Add(new QueryBlock
                    {
                        Kind = QueryBlockKind.SetOperationPart,
                        Name = binary.BinaryQueryExpressionType.ToString().ToUpperInvariant(),
                        StartLine = part.StartLine,
                        Sources = SourcesOf(part, cteNames),
                        Children = ChildBlocksOf(part, cteNames),
                    });
                }
            }
            return blocks;
        }

        if (expression is QuerySpecification spec)
        {
            if (spec.FromClause != null)
            {
                foreach (var tableRef in spec.FromClause.TableReferences)
                {
                    // Derived tables are found anywhere in the FROM tree, including both sides of
                    // joins.
                    CollectDerived(tableRef, cteNames, blocks);
                }
            }

            // Subqueries in the WHERE / HAVING / select list — surface them, don't inline them.
            var finder = new SubqueryFinder(cteNames);
            // Only WHERE, HAVING and the select list are searched for subqueries; JOIN ON
            // conditions, GROUP BY and ORDER BY are not visited here.
            spec.WhereClause?.Accept(finder);
            spec.HavingClause?.Accept(finder);
            foreach (var element in spec.SelectElements)
            {
                element.Accept(finder);
            }
            blocks.AddRange(finder.Blocks);
        }
        return blocks;
    }

    private static void CollectDerived(TableReference reference, HashSet<string> cteNames, List<QueryBlock> sink)
    {
        // Named tables and any other reference kinds add nothing. Joins recurse into both sides so
        // derived tables nested in join trees are still collected.
        switch (reference)
        {
            case QueryDerivedTable derived:
                sink.Add(new QueryBlock
                {
                    Kind = QueryBlockKind.DerivedTable,
                    Name = derived.Alias?.Value ?? "(derived table)",
                    StartLine = derived.StartLine,
                    Sources = SourcesOf(derived.QueryExpression, cteNames),
                    Children = ChildBlocksOf(derived.QueryExpression, cteNames),
                });
                break;
            case JoinTableReference join:
                CollectDerived(join.FirstTableReference, cteNames, sink);
                CollectDerived(join.SecondTableReference, cteNames, sink);
                break;
        }
    }

    /// <summary>
    /// Returns display labels, not resolved sources. Duplicates are removed ignoring case, after
    /// both set-operation branches are merged.
    /// </summary>
    private static List<string> SourcesOf(QueryExpression expression, HashSet<string> cteNames)
    {
        var sources = new List<string>();
        if (expression == null)
        {
            return sources;
        }

        if (expression is BinaryQueryExpression binary)
        {
            sources.AddRange(SourcesOf(binary.FirstQueryExpression, cteNames));
            sources.AddRange(SourcesOf(binary.SecondQueryExpression, cteNames));
            return sources.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Anything other than a query specification with a FROM, including a parenthesised query
        // expression, lists no sources.
        if (expression is not QuerySpecification spec || spec.FromClause == null)
        {
            return sources;
        }

        foreach (var tableRef in spec.FromClause.TableReferences)
        {
            CollectSourceNames(tableRef, cteNames, sources);
        }
        return sources.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void CollectSourceNames(TableReference reference, HashSet<string> cteNames, List<string> sink)
    {
        switch (reference)
        {
            case NamedTableReference named:
            {
                var name = named.SchemaObject?.BaseIdentifier?.Value;
                if (!string.IsNullOrEmpty(name))
                {
                    // Only the base name is used, so dbo.Orders and sales.Orders both become
                    // Orders and merge in the Distinct. A CTE name gets the suffix " (CTE)".
                    sink.Add(cteNames.Contains(name) ? name + " (CTE)" : name);
                }
                break;
            }
            case QueryDerivedTable derived:
                // An unaliased derived table becomes "(derived) (derived)".
                sink.Add((derived.Alias?.Value ?? "(derived)") + " (derived)");
                break;
            case JoinTableReference join:
                CollectSourceNames(join.FirstTableReference, cteNames, sink);
                CollectSourceNames(join.SecondTableReference, cteNames, sink);
                break;
        }
    }

    private static QuerySpecification FirstQuerySpecification(QueryExpression expression) => expression switch
    {
        QuerySpecification spec => spec,
        BinaryQueryExpression binary => FirstQuerySpecification(binary.FirstQueryExpression),
        QueryParenthesisExpression paren => FirstQuerySpecification(paren.QueryExpression),
        _ => null,
    };

    // ---------- Scope (FROM alias → real source) ----------

    private sealed record ResolvedSource(string Name, bool IsDerived);

    /// <summary>
    /// Maps every qualifier a column reference may use (table name, alias)
    /// to the table reference it actually names. A qualifier with no match resolves to null —
    /// the caller reports that plainly rather than guessing.
    /// </summary>
    private sealed class Scope
    {
        /// <summary>
        /// CTE names are used to set IsDerived when a FROM name is a CTE.
        /// </summary>
        private readonly HashSet<string> _cteNames;
        /// <summary>
        /// Keys are both table names and aliases, compared ignoring case. A later entry with the
        /// same key overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<string, ResolvedSource> _byName = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One entry per FROM source. Its count is what SingleSource tests.
        /// </summary>
        private readonly List<ResolvedSource> _sources = new();
        /// <summary>
        /// Set by any FROM entry this class does not model, such as a table-valued function. This
        /// stops an unqualified column from being pinned to the one modelled table.
        /// </summary>
        private bool _hasOtherSource;

        public Scope(HashSet<string> cteNames) => _cteNames = cteNames;

        public void AddFrom(TableReference reference)
        {
            switch (reference)
            {
                case NamedTableReference named:
                {
                    var name = named.SchemaObject?.BaseIdentifier?.Value;
                    if (string.IsNullOrEmpty(name))
                    {
                        return;
                    }
                    var resolved = new ResolvedSource(name, _cteNames.Contains(name));
                    _sources.Add(resolved);
                    // Both the table name and its alias are registered, so Orders.Id and o.Id
                    // resolve alike. In a self-join such as Orders a JOIN Orders b, the key Orders
                    // ends up pointing at b's entry.
                    _byName[name] = resolved;
                    var alias = named.Alias?.Value;
                    if (!string.IsNullOrEmpty(alias))
                    {
                        _byName[alias] = resolved;
                    }
                    break;
                }
                case QueryDerivedTable derived:
                {
                    // A derived table is reachable only through its alias, or through "(derived)"
                    // when it has none, and is always flagged as derived.
                    var resolved = new ResolvedSource(derived.Alias?.Value ?? "(derived)", true);
                    _sources.Add(resolved);
                    _byName[resolved.Name] = resolved;
                    break;
                }
                case JoinTableReference join:
                    AddFrom(join.FirstTableReference);
                    AddFrom(join.SecondTableReference);
                    break;
                default:
                    _hasOtherSource = true;
                    break;
            }
        }

        public ResolvedSource Resolve(string qualifier)
            => qualifier != null && _byName.TryGetValue(qualifier, out var resolved) ? resolved : null;

        /// <summary>An unqualified column in a single-source query can only come from that one source.</summary>
        public ResolvedSource SingleSource() => !_hasOtherSource && _sources.Count == 1 ? _sources[0] : null;
    }

    // ---------- Visitors ----------

    private sealed class FirstSelectFinder : TSqlFragmentVisitor
    {
        public SelectStatement Select { get; private set; }

        public override void Visit(SelectStatement node)
        {
            // The ??= keeps the first SelectStatement visited; later ones are ignored.
            Select ??= node;
        }
    }

    private sealed class ColumnRefCollector : TSqlFragmentVisitor
    {
        /// <summary>
        /// References are kept in visit order, which fixes the order of the inputs list.
        /// </summary>
        public List<ColumnReferenceExpression> Columns { get; } = new();

        public override void Visit(ColumnReferenceExpression node) => Columns.Add(node);

        /// <summary>Columns inside a subquery belong to the subquery's own output, not the enclosing expression's inputs.</summary>
        public override void ExplicitVisit(ScalarSubquery node)
        {
        }
    }

    private sealed class SubqueryFinder : TSqlFragmentVisitor
    {
        private readonly HashSet<string> _cteNames;
        /// <summary>
        /// Blocks are kept in the order the subqueries are met: WHERE first, then HAVING, then the
        /// select list.
        /// </summary>
        public List<QueryBlock> Blocks { get; } = new();

        public SubqueryFinder(HashSet<string> cteNames) => _cteNames = cteNames;

        public override void ExplicitVisit(ScalarSubquery node)
        {
            // The base visit is not called, so subqueries inside this one are not added here.
            // ChildBlocksOf on the inner expression finds them as children, so none is listed
            // twice.
            Add(node.QueryExpression, node.StartLine);
        }

        private void Add(QueryExpression expression, int line)
        {
            // A subquery without a query expression adds no block.
            if (expression == null)
            {
                return;
            }
            Blocks.Add(new QueryBlock
            {
                Kind = QueryBlockKind.Subquery,
                Name = "(subquery)",
                StartLine = line,
                Sources = SourcesOf(expression, _cteNames),
                Children = ChildBlocksOf(expression, _cteNames),
            });
        }
    }
}
