using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Walks a T-SQL query with the ScriptDom parser and extracts its structural elements: the
/// referenced tables, the WHERE columns, the join columns, and the select / order-by / group-by
/// columns.
/// </summary>
public class QueryStructureAnalyzer
{
    // ScriptDom grammar version for the target server (TSql170Parser = SQL Server 2025).
    private static readonly Func<TSqlParser> ParserFactory = () => new TSql170Parser(initialQuotedIdentifiers: true);

    /// <summary>
    /// Parse <paramref name="sql"/> and return its structure. A query that does not parse
    /// (dynamic SQL, comments-only text, grammar the binding does not know) returns a structure
    /// with <see cref="QueryStructure.ParseSucceeded"/> clear and empty collections.
    /// </summary>
    public QueryStructure Analyze(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return new QueryStructure { ParseSucceeded = false, ParseError = "Empty query." };

        // A new parser per call, so concurrent calls to Analyze share no parser state.
        var parser = ParserFactory();
        TSqlFragment? fragment;
        IList<ParseError> errors;
        using (var reader = new StringReader(sql))
        {
            fragment = parser.Parse(reader, out errors);
        }

        // Any parse error fails the whole query, even if a partial tree came back; only the first
        // error message is kept.
        if (fragment == null || errors == null || errors.Count > 0)
        {
            var message = errors is { Count: > 0 } ? errors[0].Message : "unknown parse failure";
            return new QueryStructure { ParseSucceeded = false, ParseError = message };
        }

        // The first walk fills the alias map; the second resolves every clause against it, so a
        // select list or join condition that the tree visits before its FROM still resolves.
        var aliasPass = new StructureVisitor();
        fragment.Accept(aliasPass);
        var visitor = new StructureVisitor(aliasPass.AliasToTable);
        fragment.Accept(visitor);

        // Distinct tables, preferring the most-qualified binding; alias-qualified references in
        // the columns resolve back to these base identifiers via the alias map.
        var tables = visitor.Tables
            .GroupBy(t => t.TableName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(t => (t.DatabaseName != null ? 2 : 0) + (t.SchemaName != null ? 1 : 0)).First())
            .ToList();

        // Column lists keep duplicates and visit order; only tables are de-duplicated.
        return new QueryStructure
        {
            Tables = tables,
            WhereColumns = visitor.WhereColumns.ToList(),
            JoinColumns = visitor.JoinColumns.ToList(),
            SelectColumns = visitor.SelectColumns.ToList(),
            OrderByColumns = visitor.OrderByColumns.ToList(),
            GroupByColumns = visitor.GroupByColumns.ToList(),
            ParseSucceeded = true
        };
    }

    /// <summary>
    /// Visitor building both the alias map (referenced alias -> base table) and the per-clause
    /// column references, resolving each reference back to a real table when its qualifier is a
    /// known alias.
    /// </summary>
    private sealed class StructureVisitor(Dictionary<string, string>? knownAliases = null) : TSqlFragmentVisitor
    {
        public List<QueryTableRef> Tables { get; } = new();
        public List<QueryColumnRef> WhereColumns { get; } = new();
        public List<QueryColumnRef> JoinColumns { get; } = new();
        public List<QueryColumnRef> SelectColumns { get; } = new();
        public List<QueryColumnRef> OrderByColumns { get; } = new();
        public List<QueryColumnRef> GroupByColumns { get; } = new();

        /// <summary>
        /// Matching ignores case, matching SQL Server's usual case-insensitive identifiers, so
        /// "O.Id" and "o.Id" resolve alike.
        /// </summary>
        private readonly Dictionary<string, string> _aliasToTable = new(knownAliases ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> AliasToTable => _aliasToTable;

        public override void Visit(NamedTableReference node)
        {
            var identifiers = node.SchemaObject?.Identifiers;
            var baseName = node.SchemaObject?.BaseIdentifier?.Value;
            if (!string.IsNullOrEmpty(baseName))
            {
                string? schema = null;
                string? database = null;
                // Identifiers run from left to right, so for "db.dbo.T" [^1] is T, [^2] is dbo and
                // [^3] is db.
                if (identifiers is { Count: >= 2 })
                    schema = identifiers[^2].Value;
                if (identifiers is { Count: >= 3 })
                    database = identifiers[^3].Value;

                Tables.Add(new QueryTableRef
                {
                    TableName = baseName,
                    SchemaName = string.IsNullOrEmpty(schema) ? null : schema,
                    DatabaseName = string.IsNullOrEmpty(database) ? null : database
                });

                // A table may be referenced by its alias, by its base name, or both.
                var alias = node.Alias?.Value;
                if (!string.IsNullOrEmpty(alias))
                    _aliasToTable[alias] = baseName;
                // Lets a qualifier written as the bare table name resolve to itself too.
                _aliasToTable[baseName] = baseName;
            }

            // Calling base keeps the walk going into child nodes such as subqueries and further
            // tables.
            base.Visit(node);
        }

        /// <summary>
        /// Columns are resolved when the clause is visited, against the aliases of the first walk
        /// and those met so far.
        /// </summary>
        public override void Visit(WhereClause node)
        {
            if (node.SearchCondition != null)
                CollectColumnsFrom(node.SearchCondition, WhereColumns);
            base.Visit(node);
        }

        /// <summary>
        /// Only joins with an ON condition are covered here; CROSS JOIN and APPLY are not
        /// QualifiedJoin nodes and add no join columns.
        /// </summary>
        public override void Visit(QualifiedJoin node)
        {
            if (node.SearchCondition != null)
                CollectColumnsFrom(node.SearchCondition, JoinColumns);
            base.Visit(node);
        }

        public override void Visit(SelectScalarExpression node)
        {
            // Only a bare column counts; expressions such as "a + b" or function calls add nothing
            // to SelectColumns.
            if (node.Expression is ColumnReferenceExpression col)
            {
                var resolved = ResolveColumn(col);
                if (resolved != null)
                    SelectColumns.Add(resolved);
            }

            base.Visit(node);
        }

        /// <summary>
        /// Handles every sort specification, so ORDER BY inside an OVER clause also adds to
        /// OrderByColumns.
        /// </summary>
        public override void Visit(ExpressionWithSortOrder node)
        {
            if (node.Expression is ColumnReferenceExpression col)
            {
                var resolved = ResolveColumn(col);
                if (resolved != null)
                    OrderByColumns.Add(resolved);
            }

            base.Visit(node);
        }

        public override void Visit(GroupByClause node)
        {
            foreach (var gs in node.GroupingSpecifications)
            {
                // ROLLUP, CUBE and GROUPING SETS are other specification types and are skipped.
                if (gs is ExpressionGroupingSpecification expr && expr.Expression is ColumnReferenceExpression col)
                {
                    var resolved = ResolveColumn(col);
                    if (resolved != null)
                        GroupByColumns.Add(resolved);
                }
            }

            base.Visit(node);
        }

        /// <summary>Walk an expression subtree, collecting every column reference it contains.</summary>
        private void CollectColumnsFrom(TSqlFragment expr, List<QueryColumnRef> sink)
        {
            // Reads the shared alias map without copying it, so it sees every alias registered up
            // to now.
            var collector = new ColumnCollector(_aliasToTable);
            expr.Accept(collector);
            sink.AddRange(collector.Columns);
        }

        /// <summary>
        /// ScriptDom stores a column's parts little-endian: identifiers[Count-1] is the column,
        /// [Count-2] is the table/alias qualifier (when present), [Count-3] is the schema, etc.
        /// Resolve the table qualifier through the alias map so "o.CustomerId" maps to dbo.Orders.
        /// </summary>
        private QueryColumnRef? ResolveColumn(ColumnReferenceExpression colRef)
        {
            var identifiers = colRef.MultiPartIdentifier?.Identifiers;
            if (identifiers is not { Count: > 0 })
                return null;

            var columnName = identifiers[^1].Value;
            if (string.IsNullOrEmpty(columnName))
                return null;

            var tableName = string.Empty;
            // A one-part name such as "Id" leaves TableName empty, so the table cannot be told
            // apart when several are joined.
            if (identifiers.Count >= 2)
            {
                var qualifier = identifiers[^2].Value;
                if (!string.IsNullOrEmpty(qualifier))
                    tableName = _aliasToTable.TryGetValue(qualifier, out var resolved) ? resolved : qualifier;
            }

            return new QueryColumnRef { TableName = tableName, ColumnName = columnName };
        }

        /// <summary>Nested visitor that collects every column reference under a sub-expression
        /// outside its subqueries, whose clauses the parent visitor collects itself, while still
        /// sharing the parent visitor's alias resolution.</summary>
        private sealed class ColumnCollector : TSqlFragmentVisitor
        {
            public List<QueryColumnRef> Columns { get; } = new();
            private readonly Dictionary<string, string> _aliasToTable;

            public ColumnCollector(Dictionary<string, string> aliasToTable)
            {
                _aliasToTable = aliasToTable;
            }

            public override void ExplicitVisit(ScalarSubquery node)
            {
            }

            /// <summary>
            /// Returns without calling base, since a column reference has no nested column
            /// references to find.
            /// </summary>
            public override void Visit(ColumnReferenceExpression node)
            {
                var identifiers = node.MultiPartIdentifier?.Identifiers;
                if (identifiers is not { Count: > 0 })
                    return;

                var columnName = identifiers[^1].Value;
                if (string.IsNullOrEmpty(columnName))
                    return;

                var tableName = string.Empty;
                if (identifiers.Count >= 2)
                {
                    var qualifier = identifiers[^2].Value;
                    if (!string.IsNullOrEmpty(qualifier))
                        tableName = _aliasToTable.TryGetValue(qualifier, out var resolved) ? resolved : qualifier;
                }

                Columns.Add(new QueryColumnRef { TableName = tableName, ColumnName = columnName });
            }
        }
    }
}
