// Stand-in for a monitored SQL Server, used for local runs and tests of the health monitor.
// It is not a database engine: it parses each statement with ScriptDom only to find the output
// column names and the object in FROM, and answers with that object's rows from the data files.
// It evaluates little: WHERE conjuncts "column = constant" on the FROM object's columns, numeric
// constant arguments of a table-valued function (filtering the column at the same position),
// DECLARE @x = <constant> (OBJECT_ID, QUOTENAME and + of strings included), searched CASE, and one
// row of constants from a FROM-less derived table joined in. Other conditions, joins, aggregates
// and ORDER BY are ignored. SET STATISTICS XML adds the plan in data/showplan.xml after each SELECT,
// SET STATISTICS IO an info message per table in its FROM, with the page count from sys.indexes.
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed record ResultSet(List<Column> Columns, List<object?[]> Rows);

/// <summary>What one statement produced: a result set, a database change, an error, or just DONE.</summary>
public sealed class StatementOutput
{
    public ResultSet? Result { get; init; }
    public string? NewDatabase { get; init; }
    public string? OldDatabase { get; init; }
    public string? Error { get; init; }
    public int ErrorNumber { get; init; } = 102;
    public int ErrorLine { get; init; } = 1;
    /// <summary>Info messages (SET STATISTICS IO) sent after the result's rows.</summary>
    public List<string> Info { get; init; } = [];
}

public sealed class StatementAnswerer(DataStore store)
{
    /// <summary>How an output column gets its type and, per data row, its value.</summary>
    sealed record Plan(SqlType Type, Func<object?[], object?> Get, bool Unknown = false)
    {
        public static readonly Plan Null = new(SqlType.UnknownNull, _ => null, true);
        public static Plan Const(SqlType type, object? value) => new(type, _ => value);
    }

    /// <summary>The object rows come from, and the name the query uses for the first table; Equal: (column, value)
    /// filters from a function's arguments; Joined: the constant columns of joined FROM-less derived tables ("v.value").</summary>
    sealed record Source(Table Table, string? Exposed, List<(int Column, object? Value)>? Equal = null, Dictionary<string, Plan>? Joined = null);

    /// <summary>Parameters holds the batch's variables too (DECLARE adds them).</summary>
    sealed record Ctx(Session Session, Dictionary<string, TypedValue> Parameters, CancellationToken Ct, List<StatementOutput> Outputs);

    static readonly StringComparer NoCase = StringComparer.OrdinalIgnoreCase;
    static readonly Source NoRows = new(Table.Empty("?"), null);
    static readonly SqlType NumberType = new(SqlKind.Float), DateType = new(SqlKind.DateTime2, 0, 0, 7), TextType = new(SqlKind.NVarChar, -1);

    public async Task<List<StatementOutput>> AnswerAsync(string sql, Session session,
        IReadOnlyDictionary<string, TypedValue> parameters, CancellationToken ct)
    {
        var ctx = new Ctx(session, new Dictionary<string, TypedValue>(parameters, NoCase), ct, []);
        await RunBatchAsync(sql, ctx);
        return ctx.Outputs;
    }

    /// <summary>EXEC of a procedure (or an RPC naming one): its data file's rows if there is one, else DONE.</summary>
    public StatementOutput AnswerProcedure(IReadOnlyList<string> nameParts, Session session)
    {
        var n = nameParts.Count;
        var table = store.Find(n >= 3 ? nameParts[n - 3] : null, n >= 2 ? nameParts[n - 2] : null, nameParts[n - 1], session.Database);
        return table is { Columns.Count: > 0 } ? new StatementOutput { Result = new ResultSet(table.Columns, table.Rows()) } : new StatementOutput();
    }

    async Task RunBatchAsync(string sql, Ctx ctx)
    {
        var fragment = new TSql180Parser(true).Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0 || fragment is not TSqlScript script)
        {
            var e = errors.FirstOrDefault();
            ctx.Outputs.Add(new StatementOutput { Error = e?.Message ?? "Incorrect syntax.", ErrorLine = e?.Line ?? 1 });
            return;
        }
        foreach (var batch in script.Batches)
            foreach (var statement in batch.Statements)
                await RunAsync(statement, ctx);
    }

    async Task RunAsync(TSqlStatement statement, Ctx ctx)
    {
        ctx.Ct.ThrowIfCancellationRequested();
        try
        {
            if (statement is PredicateSetStatement showplan && showplan.Options.HasFlag(SetOptions.ShowPlanXml))
            {
                ctx.Session.ShowplanXml = showplan.IsOn;
                ctx.Outputs.Add(new StatementOutput());
                return;
            }
            if (ctx.Session.ShowplanXml)
            {
                ctx.Outputs.Add(new StatementOutput { Result = Showplan() });
                return;
            }
            switch (statement)
            {
                case SelectStatement select:
                    var result = Select(select, ctx);
                    ctx.Outputs.Add(new StatementOutput { Result = result, Info = ctx.Session.StatisticsIo ? TableIo(select, ctx) : [] });
                    if (ctx.Session.StatisticsXml && result is { Columns.Count: > 0 }) ctx.Outputs.Add(new StatementOutput { Result = Showplan() });
                    break;
                case SetStatisticsStatement statistics:
                    if (statistics.Options.HasFlag(SetStatisticsOptions.Xml)) ctx.Session.StatisticsXml = statistics.IsOn;
                    if (statistics.Options.HasFlag(SetStatisticsOptions.IO)) ctx.Session.StatisticsIo = statistics.IsOn;
                    ctx.Outputs.Add(new StatementOutput());
                    break;
                case DeclareVariableStatement declare:
                    foreach (var variable in declare.Declarations)
                        if (variable.Value != null && PlanFor(variable.Value, null, NoRows, ctx) is { Unknown: false } plan)
                        {
                            var type = ToSqlType(variable.DataType) ?? plan.Type;
                            ctx.Parameters[variable.VariableName.Value] = new TypedValue(type, SqlValue.Convert(plan.Get([]), type));
                        }
                    ctx.Outputs.Add(new StatementOutput());
                    break;
                case UseStatement use:
                    var old = ctx.Session.Database;
                    ctx.Session.Database = use.DatabaseName.Value;
                    ctx.Outputs.Add(new StatementOutput { NewDatabase = use.DatabaseName.Value, OldDatabase = old });
                    break;
                case IfStatement ifStatement: // the condition is not evaluated: the THEN branch runs
                    await RunAsync(ifStatement.ThenStatement, ctx);
                    break;
                case BeginEndBlockStatement block:
                    foreach (var inner in block.StatementList.Statements) await RunAsync(inner, ctx);
                    break;
                case TryCatchStatement tryCatch:
                    foreach (var inner in tryCatch.TryStatements.Statements) await RunAsync(inner, ctx);
                    break;
                case WaitForStatement { WaitForOption: WaitForOption.Delay, Parameter: StringLiteral delay }
                    when TimeSpan.TryParse(delay.Value, CultureInfo.InvariantCulture, out var span):
                    await Task.Delay(span, ctx.Ct); // honoured, so command timeouts and cancel can be tried
                    ctx.Outputs.Add(new StatementOutput());
                    break;
                case ExecuteStatement exec:
                    await ExecAsync(exec.ExecuteSpecification, ctx);
                    break;
                default: // SET, CREATE/DROP/INSERT, ...: nothing to return
                    ctx.Outputs.Add(new StatementOutput());
                    break;
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Console.Error.WriteLine($"could not answer statement at line {statement.StartLine}: {e.Message}");
            ctx.Outputs.Add(new StatementOutput());
        }
    }

    /// <summary>Under SHOWPLAN_XML a server answers each statement with its plan, one row in one column;
    /// here it is always the plan in data/showplan.xml.</summary>
    ResultSet Showplan() =>
        new([new Column("Microsoft SQL Server 2005 XML Showplan", new SqlType(SqlKind.NVarChar, -1))], [[store.Text("showplan.xml")]]);

    /// <summary>SET STATISTICS IO: a message per table in FROM (joins included, sys. objects left out), its logical
    /// reads the page count of its heap or clustered index in the session database's sys.indexes (else 0).</summary>
    List<string> TableIo(SelectStatement select, Ctx ctx)
    {
        static IEnumerable<NamedTableReference> Tables(TableReference reference) => reference switch
        {
            JoinTableReference join => Tables(join.FirstTableReference).Concat(Tables(join.SecondTableReference)),
            JoinParenthesisTableReference parens => Tables(parens.Join),
            NamedTableReference named => [named],
            _ => []
        };
        var indexes = store.Find(null, "sys", "indexes", ctx.Session.Database) ?? Table.Empty("indexes");
        var (name, id, pages) = (indexes.IndexOf("TableName"), indexes.IndexOf("index_id"), indexes.IndexOf("PageCount"));
        var rows = name < 0 || id < 0 || pages < 0 ? [] : indexes.Rows();
        return (FirstSpecification(select.QueryExpression)?.FromClause?.TableReferences ?? []).SelectMany(Tables)
            .Where(t => !NoCase.Equals(t.SchemaObject.SchemaIdentifier?.Value, "sys"))
            .Select(t => t.SchemaObject.BaseIdentifier.Value)
            .Select(table => $"Table '{table}'. Scan count 1, logical reads {rows.FirstOrDefault(r => NoCase.Equals(r[name] as string, table) && Convert.ToInt64(r[id]) <= 1)?[pages] ?? 0}, physical reads 0, page server reads 0, read-ahead reads 0, page server read-ahead reads 0, lob logical reads 0, lob physical reads 0, lob page server reads 0, lob read-ahead reads 0, lob page server read-ahead reads 0.")
            .ToList();
    }

    async Task ExecAsync(ExecuteSpecification spec, Ctx ctx)
    {
        if (spec.ExecutableEntity is not ExecutableProcedureReference { ProcedureReference.ProcedureReference.Name: { } name } proc)
        {
            ctx.Outputs.Add(new StatementOutput()); // EXEC('...') and EXEC @proc are not run
            return;
        }
        if (NoCase.Equals(name.BaseIdentifier.Value, "sp_executesql"))
        {
            var args = proc.Parameters;
            var sql = args.Count > 0 ? ValueOf(args[0].ParameterValue, ctx)?.Value as string : null;
            var values = new Dictionary<string, TypedValue>(NoCase);
            foreach (var arg in args.Skip(2))
                if (arg.Variable != null && ValueOf(arg.ParameterValue, ctx) is { } value) values[arg.Variable.Name] = value;
            if (sql != null) await RunBatchAsync(sql, ctx with { Parameters = values });
            else ctx.Outputs.Add(new StatementOutput());
            return;
        }
        ctx.Outputs.Add(AnswerProcedure([name.DatabaseIdentifier?.Value ?? "", name.SchemaIdentifier?.Value ?? "", name.BaseIdentifier.Value], ctx.Session));
    }

    TypedValue? ValueOf(ScalarExpression? expr, Ctx ctx) => expr switch
    {
        Literal literal when LiteralPlan(literal) is var p => new TypedValue(p.Type, p.Get([])),
        VariableReference v => ctx.Parameters.GetValueOrDefault(v.Name),
        _ => null
    };

    ResultSet? Select(SelectStatement select, Ctx ctx)
    {
        if (select.Into != null) return null;
        var ctes = new Dictionary<string, QueryExpression>(NoCase);
        foreach (var cte in select.WithCtesAndXmlNamespaces?.CommonTableExpressions ?? [])
            ctes[cte.ExpressionName.Value] = cte.QueryExpression;
        var spec = FirstSpecification(select.QueryExpression);
        if (spec == null || spec.SelectElements.Any(e => e is SelectSetVariable)) return null;
        return Build(spec, ctes, ctx);
    }

    static QuerySpecification? FirstSpecification(QueryExpression? query) => query switch
    {
        QuerySpecification spec => spec,
        BinaryQueryExpression union => FirstSpecification(union.FirstQueryExpression),
        QueryParenthesisExpression parens => FirstSpecification(parens.QueryExpression),
        _ => null
    };

    /// <summary>Rows of the FROM object (server properties when there is no FROM), one output column per select element.</summary>
    ResultSet Build(QuerySpecification spec, Dictionary<string, QueryExpression> ctes, Ctx ctx)
    {
        var from = spec.FromClause?.TableReferences.FirstOrDefault();
        var source = from == null ? new Source(store.ServerProperties, null) : Resolve(from, ctes, ctx, 0) with { Joined = Joined(from, ctx) };
        var rows = source.Table.Rows();
        if (from == null && rows.Count == 0) rows.Add(new object?[source.Table.Columns.Count]);
        foreach (var (column, value) in (source.Equal ?? []).Concat(Equalities(spec.WhereClause?.SearchCondition, source, ctx)))
            rows = rows.Where(r => Compare(r[column], value) == 0).ToList();
        if (Top(spec.TopRowFilter, ctx) is { } top) rows = rows.Take(top).ToList();

        var columns = new List<Column>();
        var plans = new List<Plan>();
        foreach (var element in spec.SelectElements)
        {
            if (element is SelectStarExpression)
            {
                for (var i = 0; i < source.Table.Columns.Count; i++)
                {
                    var index = i;
                    columns.Add(source.Table.Columns[i]);
                    plans.Add(new Plan(source.Table.Columns[i].Type, r => r[index]));
                }
            }
            else if (element is SelectScalarExpression scalar)
            {
                var alias = scalar.ColumnName?.Value;
                var name = alias ?? (scalar.Expression as ColumnReferenceExpression)?.MultiPartIdentifier?.Identifiers.LastOrDefault()?.Value ?? "";
                var plan = PlanFor(scalar.Expression, alias, source, ctx);
                columns.Add(new Column(name, plan.Type));
                plans.Add(plan);
            }
        }
        return new ResultSet(columns, rows.Select(r => plans.Select(p => p.Get(r)).ToArray()).ToList());
    }

    /// <summary>The WHERE conjuncts honoured: column = constant (a literal, parameter or variable), the column
    /// unqualified or qualified with the first table's name, and in its data file. Any other is ignored.</summary>
    IEnumerable<(int Column, object? Value)> Equalities(BooleanExpression? where, Source source, Ctx ctx) => where switch
    {
        BooleanParenthesisExpression parens => Equalities(parens.Expression, source, ctx),
        BooleanBinaryExpression { BinaryExpressionType: BooleanBinaryExpressionType.And } and =>
            Equalities(and.FirstExpression, source, ctx).Concat(Equalities(and.SecondExpression, source, ctx)),
        BooleanComparisonExpression { ComparisonType: BooleanComparisonType.Equals, FirstExpression: ColumnReferenceExpression { MultiPartIdentifier.Identifiers: var ids } } equal
            when (ids.Count == 1 || (ids.Count == 2 && NoCase.Equals(ids[0].Value, source.Exposed))) && source.Table.IndexOf(ids[^1].Value) is >= 0 and var column
                && ValueOf(equal.SecondExpression, ctx) is { } value => [(column, value.Value)],
        _ => []
    };

    /// <summary>FROM-less derived tables joined to the first table, as in CROSS JOIN (SELECT @v AS value) AS v: their
    /// one row of constants, by "alias.column".</summary>
    Dictionary<string, Plan> Joined(TableReference from, Ctx ctx)
    {
        var joined = new Dictionary<string, Plan>(NoCase);
        for (var reference = from; reference is JoinTableReference join; reference = join.FirstTableReference)
            if (join.SecondTableReference is QueryDerivedTable { Alias: { } alias, QueryExpression: QuerySpecification { FromClause: null } spec })
                foreach (var element in spec.SelectElements.OfType<SelectScalarExpression>())
                    if (element.ColumnName?.Value is { } name && PlanFor(element.Expression, null, NoRows, ctx) is var plan)
                        joined[alias.Value + "." + name] = Plan.Const(plan.Type, plan.Get([]));
        return joined;
    }

    /// <summary>Follows a FROM item to its first base object: a join's first table, a CTE's or derived table's inner FROM.</summary>
    Source Resolve(TableReference reference, Dictionary<string, QueryExpression> ctes, Ctx ctx, int depth)
    {
        if (depth > 16) return new Source(Table.Empty("?"), null);
        switch (reference)
        {
            case NamedTableReference named:
            {
                var so = named.SchemaObject;
                var exposed = named.Alias?.Value ?? so.BaseIdentifier.Value;
                if (so.SchemaIdentifier == null && so.DatabaseIdentifier == null && ctes.TryGetValue(so.BaseIdentifier.Value, out var cte))
                    return Inner(cte, ctes, ctx, depth) with { Exposed = exposed };
                return new Source(Find(so, ctx), exposed);
            }
            case SchemaObjectFunctionTableReference function:
            {
                // Numeric constant arguments filter the column at their position (object_id, stats_id, ...).
                var table = Find(function.SchemaObject, ctx);
                var equal = function.Parameters.Select((p, i) => (Column: i, Value: ValueOf(p, ctx)))
                    .Where(a => a.Column < table.Columns.Count && a.Value is { Value: not null, Type.Kind: <= SqlKind.SmallMoney })
                    .Select(a => (a.Column, a.Value!.Value)).ToList();
                return new Source(table, function.Alias?.Value, equal);
            }
            case QueryDerivedTable derived:
                return Inner(derived.QueryExpression, ctes, ctx, depth) with { Exposed = derived.Alias?.Value };
            case JoinTableReference join:
                return Resolve(join.FirstTableReference, ctes, ctx, depth + 1);
            case JoinParenthesisTableReference parens:
                return Resolve(parens.Join, ctes, ctx, depth + 1);
            case GlobalFunctionTableReference global:
                return new Source(store.Find(null, null, global.Name.Value, ctx.Session.Database) ?? Table.Empty(global.Name.Value), global.Alias?.Value);
            case BuiltInFunctionTableReference builtIn:
                return new Source(store.Find(null, null, builtIn.Name.Value, ctx.Session.Database) ?? Table.Empty(builtIn.Name.Value), builtIn.Alias?.Value);
            case TableReferenceWithAlias aliased:
                return new Source(Table.Empty("?"), aliased.Alias?.Value);
            default:
                return new Source(Table.Empty("?"), null);
        }
    }

    Source Inner(QueryExpression query, Dictionary<string, QueryExpression> ctes, Ctx ctx, int depth)
    {
        var from = FirstSpecification(query)?.FromClause?.TableReferences.FirstOrDefault();
        return from == null ? new Source(Table.Empty("?"), null) : Resolve(from, ctes, ctx, depth + 1);
    }

    Table Find(SchemaObjectName name, Ctx ctx) =>
        store.Find(name.DatabaseIdentifier?.Value, name.SchemaIdentifier?.Value, name.BaseIdentifier.Value, ctx.Session.Database)
        ?? Table.Empty(name.BaseIdentifier.Value);

    /// <summary>
    /// Where an output column's value comes from: a plain column reference reads the data column of
    /// that name; a CAST/CONVERT converts its operand; @@X, SERVERPROPERTY('X'), DB_NAME(), @@SPID and the clock
    /// functions are answered directly; literals, parameters and variables give their value; anything else reads the
    /// data column named like the alias (ISNULL/COALESCE then fall back to their other operands), and where there is
    /// none, a negative number, OBJECT_ID, QUOTENAME, + of strings and a searched CASE are computed; else NULL.
    /// </summary>
    Plan PlanFor(ScalarExpression expr, string? alias, Source source, Ctx ctx)
    {
        Plan? ByAlias() => ColumnPlan(source.Table, alias);
        Plan AliasOrNull() => ByAlias() ?? Plan.Null;
        switch (expr)
        {
            case ParenthesisExpression parens:
                return PlanFor(parens.Expression, alias, source, ctx);
            case Literal literal:
                return LiteralPlan(literal);
            case UnaryExpression { UnaryExpressionType: UnaryExpressionType.Negative, Expression: IntegerLiteral or NumericLiteral } negative when ByAlias() == null:
                var positive = LiteralPlan((Literal)negative.Expression);
                return Plan.Const(positive.Type, SqlValue.Convert(-Convert.ToDecimal(positive.Get([]), CultureInfo.InvariantCulture), positive.Type));
            case BinaryExpression { BinaryExpressionType: BinaryExpressionType.Add } add when ByAlias() == null:
            {
                // + of strings concatenates (NULL when a side is NULL); arithmetic is not computed
                var (left, right) = (PlanFor(add.FirstExpression, null, source, ctx), PlanFor(add.SecondExpression, null, source, ctx));
                if (left.Unknown || right.Unknown || !(left.Type.Kind is SqlKind.NVarChar or SqlKind.VarChar || right.Type.Kind is SqlKind.NVarChar or SqlKind.VarChar))
                    return Plan.Null;
                return new Plan(new SqlType(SqlKind.NVarChar, 4000), r => left.Get(r) is { } a && right.Get(r) is { } b ? $"{SqlValue.Convert(a, TextType)}{SqlValue.Convert(b, TextType)}" : null);
            }
            case SearchedCaseExpression search when ByAlias() == null:
                return Case(search, source, ctx) ?? Plan.Null;
            case VariableReference variable:
                return ctx.Parameters.TryGetValue(variable.Name, out var value) ? Plan.Const(value.Type, value.Value) : AliasOrNull();
            case GlobalVariableExpression global when NoCase.Equals(global.Name, "@@SPID"):
                return Plan.Const(new SqlType(SqlKind.SmallInt), (short)ctx.Session.Spid);
            case GlobalVariableExpression global:
                return Property(global.Name) ?? AliasOrNull();
            case ParameterlessCall { ParameterlessCallType: ParameterlessCallType.CurrentTimestamp }:
                return Plan.Const(new SqlType(SqlKind.DateTime), DateTime.Now);
            case FunctionCall { CallTarget: null } call:
                switch (call.FunctionName.Value.ToUpperInvariant())
                {
                    case "SERVERPROPERTY" when call.Parameters.Count == 1 && call.Parameters[0] is StringLiteral property:
                        return Property(property.Value) ?? Plan.Null;
                    case "DB_NAME" when call.Parameters.Count == 0:
                        return Plan.Const(new SqlType(SqlKind.NVarChar, 128), ctx.Session.Database);
                    case "GETDATE": return Plan.Const(new SqlType(SqlKind.DateTime), DateTime.Now);
                    case "GETUTCDATE": return Plan.Const(new SqlType(SqlKind.DateTime), DateTime.UtcNow);
                    case "SYSDATETIME": return Plan.Const(new SqlType(SqlKind.DateTime2, 0, 0, 7), DateTime.Now);
                    case "SYSUTCDATETIME": return Plan.Const(new SqlType(SqlKind.DateTime2, 0, 0, 7), DateTime.UtcNow);
                    case "SYSDATETIMEOFFSET": return Plan.Const(new SqlType(SqlKind.DateTimeOffset, 0, 0, 7), DateTimeOffset.Now);
                    case "ISNULL": return Coalesce(call.Parameters, alias, source, ctx);
                    case "OBJECT_ID" when call.Parameters.Count == 1 && ByAlias() == null:
                        var objectName = PlanFor(call.Parameters[0], null, source, ctx);
                        return new Plan(new SqlType(SqlKind.Int), r => ObjectId(objectName.Get(r), ctx), objectName.Unknown);
                    case "QUOTENAME" when call.Parameters.Count == 1 && ByAlias() == null:
                        var unquoted = PlanFor(call.Parameters[0], null, source, ctx);
                        return new Plan(new SqlType(SqlKind.NVarChar, 258), r => unquoted.Get(r) is string s ? "[" + s.Replace("]", "]]") + "]" : null, unquoted.Unknown);
                }
                return AliasOrNull();
            case CoalesceExpression coalesce:
                return Coalesce(coalesce.Expressions, alias, source, ctx);
            case ColumnReferenceExpression column:
            {
                var ids = column.MultiPartIdentifier?.Identifiers;
                if (ids == null || ids.Count == 0) return AliasOrNull();
                // t.name AS TableName, where t is not the table the rows come from: prefer the alias column.
                var qualifier = ids.Count >= 2 ? ids[^2].Value : null;
                if (qualifier != null && source.Joined?.GetValueOrDefault(qualifier + "." + ids[^1].Value) is { } joined) return joined;
                if (qualifier != null && source.Exposed != null && !NoCase.Equals(qualifier, source.Exposed) && ByAlias() is { } other)
                    return other;
                return ColumnPlan(source.Table, ids[^1].Value) ?? AliasOrNull();
            }
            case CastCall cast: return Converted(PlanFor(cast.Parameter, alias, source, ctx), cast.DataType);
            case ConvertCall convert: return Converted(PlanFor(convert.Parameter, alias, source, ctx), convert.DataType);
            case TryCastCall cast: return Converted(PlanFor(cast.Parameter, alias, source, ctx), cast.DataType);
            case TryConvertCall convert: return Converted(PlanFor(convert.Parameter, alias, source, ctx), convert.DataType);
            default:
                return AliasOrNull();
        }
    }

    /// <summary>OBJECT_ID: the last part of the name looked up in the session database's sys.tables, else sys.objects.</summary>
    object? ObjectId(object? name, Ctx ctx)
    {
        var last = (name as string)?.Split('.')[^1].Trim().Trim('[', ']');
        foreach (var view in new[] { "tables", "objects" })
            if (store.Find(null, "sys", view, ctx.Session.Database) is { } table && table.IndexOf("name") is >= 0 and var n
                && table.IndexOf("object_id") is >= 0 and var id && table.Rows().FirstOrDefault(r => NoCase.Equals(r[n] as string, last)) is { } row)
                return row[id];
        return null;
    }

    /// <summary>Searched CASE per row: the THEN of the first WHEN that holds, else the ELSE; null when a WHEN is not
    /// one that <see cref="Condition"/> reads.</summary>
    Plan? Case(SearchedCaseExpression search, Source source, Ctx ctx)
    {
        var whens = search.WhenClauses.Select(w => (When: Condition(w.WhenExpression, source, ctx), Then: PlanFor(w.ThenExpression, null, source, ctx))).ToList();
        if (whens.Any(w => w.When == null)) return null;
        var otherwise = search.ElseExpression == null ? Plan.Null : PlanFor(search.ElseExpression, null, source, ctx);
        var type = whens.Select(w => w.Then).Append(otherwise).FirstOrDefault(p => !p.Unknown)?.Type ?? SqlType.UnknownNull;
        return new Plan(type, r => SqlValue.Convert((whens.FirstOrDefault(w => w.When!(r)).Then ?? otherwise).Get(r), type));
    }

    /// <summary>A WHEN condition per row: IS [NOT] NULL, = &lt;&gt; != &lt; &gt; &lt;= &gt;= (false when a side is NULL),
    /// AND, OR; null for any other.</summary>
    Func<object?[], bool>? Condition(BooleanExpression expr, Source source, Ctx ctx)
    {
        switch (expr)
        {
            case BooleanParenthesisExpression parens:
                return Condition(parens.Expression, source, ctx);
            case BooleanIsNullExpression isNull:
                var operand = PlanFor(isNull.Expression, null, source, ctx);
                return r => (operand.Get(r) == null) != isNull.IsNot;
            case BooleanComparisonExpression comparison:
                var (left, right) = (PlanFor(comparison.FirstExpression, null, source, ctx), PlanFor(comparison.SecondExpression, null, source, ctx));
                Func<int, bool>? holds = comparison.ComparisonType switch
                {
                    BooleanComparisonType.Equals => c => c == 0,
                    BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => c => c != 0,
                    BooleanComparisonType.LessThan => c => c < 0,
                    BooleanComparisonType.GreaterThan => c => c > 0,
                    BooleanComparisonType.LessThanOrEqualTo => c => c <= 0,
                    BooleanComparisonType.GreaterThanOrEqualTo => c => c >= 0,
                    _ => null
                };
                return holds == null ? null : r => Compare(left.Get(r), right.Get(r)) is { } c && holds(c);
            case BooleanBinaryExpression binary when Condition(binary.FirstExpression, source, ctx) is { } first && Condition(binary.SecondExpression, source, ctx) is { } second:
                return binary.BinaryExpressionType == BooleanBinaryExpressionType.And ? r => first(r) && second(r) : r => first(r) || second(r);
            default:
                return null;
        }
    }

    /// <summary>SQL's comparison of two values: numbers by value, dates as dates, anything else as text regardless
    /// of case; null when either is NULL.</summary>
    static int? Compare(object? a, object? b)
    {
        if (a == null || b == null) return null;
        var type = a is DateTime or DateTimeOffset || b is DateTime or DateTimeOffset ? DateType : NumberType;
        if ((a is not string || b is not string) && SqlValue.Convert(a, type) is IComparable x && SqlValue.Convert(b, type) is { } y) return x.CompareTo(y);
        return string.Compare(SqlValue.Convert(a, TextType) as string, SqlValue.Convert(b, TextType) as string, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase);
    }

    static Plan? ColumnPlan(Table table, string? name)
    {
        if (name == null) return null;
        var index = table.IndexOf(name);
        return index < 0 ? null : new Plan(table.Columns[index].Type, r => index < r.Length ? r[index] : null);
    }

    Plan? Property(string name)
    {
        var props = store.ServerProperties;
        var index = props.IndexOf(name);
        return index < 0 ? null : Plan.Const(props.Columns[index].Type, props.Rows()[0][index]);
    }

    /// <summary>ISNULL/COALESCE: the alias column (else the first operand), and when that is NULL the next operand.</summary>
    Plan Coalesce(IList<ScalarExpression> operands, string? alias, Source source, Ctx ctx)
    {
        var plans = operands.Select((o, i) => (i == 0 ? ColumnPlan(source.Table, alias) : null) ?? PlanFor(o, null, source, ctx)).ToList();
        var type = plans.FirstOrDefault(p => !p.Unknown)?.Type ?? SqlType.UnknownNull;
        return new Plan(type, r =>
        {
            foreach (var plan in plans)
                if (plan.Get(r) is { } v) return SqlValue.Convert(v, type);
            return null;
        }, plans.All(p => p.Unknown));
    }

    static Plan Converted(Plan inner, DataTypeReference dataType)
    {
        var target = ToSqlType(dataType);
        return target == null ? inner : new Plan(target, r => SqlValue.Convert(inner.Get(r), target));
    }

    static SqlType? ToSqlType(DataTypeReference dataType)
    {
        var name = dataType is SqlDataTypeReference sql ? sql.SqlDataTypeOption.ToString() : dataType.Name?.BaseIdentifier?.Value;
        if (name == null) return null;
        var args = (dataType as ParameterizedDataTypeReference)?.Parameters.Select(p => p.Value.ToLowerInvariant()).ToList() ?? [];
        try
        {
            return SqlType.From(name, args.ElementAtOrDefault(0), args.ElementAtOrDefault(1), castDefaults: true);
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            return null;
        }
    }

    static Plan LiteralPlan(Literal literal)
    {
        var text = literal.Value ?? "";
        Plan Numeric()
        {
            var d = decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            var dot = text.IndexOf('.');
            var scale = dot < 0 ? 0 : text.Length - dot - 1;
            var precision = Math.Clamp(text.Count(char.IsDigit), Math.Max(1, scale), 38);
            return Plan.Const(new SqlType(SqlKind.Decimal, 0, (byte)precision, (byte)scale), d);
        }
        switch (literal)
        {
            case IntegerLiteral:
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return Plan.Const(new SqlType(SqlKind.Int), i);
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return Plan.Const(new SqlType(SqlKind.BigInt), l);
                return Numeric();
            case NumericLiteral:
                return Numeric();
            case RealLiteral:
                return Plan.Const(new SqlType(SqlKind.Float), double.Parse(text, CultureInfo.InvariantCulture));
            case MoneyLiteral:
                return Plan.Const(new SqlType(SqlKind.Money), decimal.Parse(text.TrimStart('$'), CultureInfo.InvariantCulture));
            case StringLiteral s:
                return Plan.Const(new SqlType(s.IsNational ? SqlKind.NVarChar : SqlKind.VarChar, Math.Max(1, text.Length)), text);
            case BinaryLiteral:
                var bytes = Convert.FromHexString(text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text[2..] : text);
                return Plan.Const(new SqlType(SqlKind.VarBinary, Math.Max(1, bytes.Length)), bytes);
            default: // NULL, DEFAULT, ...
                return Plan.Null;
        }
    }

    /// <summary>TOP n is honoured as a row cap (a literal or a parameter); TOP ... PERCENT is ignored.</summary>
    static int? Top(TopRowFilter? filter, Ctx ctx)
    {
        if (filter == null || filter.Percent) return null;
        var expr = filter.Expression;
        while (expr is ParenthesisExpression p) expr = p.Expression;
        try
        {
            return expr switch
            {
                IntegerLiteral i => Math.Max(0, int.Parse(i.Value, CultureInfo.InvariantCulture)),
                VariableReference v when ctx.Parameters.TryGetValue(v.Name, out var value) && value.Value != null => Math.Max(0, Convert.ToInt32(value.Value)),
                _ => null
            };
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
        {
            return null;
        }
    }
}
