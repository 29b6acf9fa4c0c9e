// Stand-in for a monitored SQL Server, used for local runs and tests of the health monitor.
// It is not a database engine: it parses each statement with ScriptDom only to find the output
// column names and the object in FROM, and answers with that object's rows from the data files.
// It computes nothing: WHERE, joins, aggregates and ORDER BY are ignored.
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
}

public sealed class StatementAnswerer(DataStore store)
{
    /// <summary>How an output column gets its type and, per data row, its value.</summary>
    sealed record Plan(SqlType Type, Func<object?[], object?> Get, bool Unknown = false)
    {
        public static readonly Plan Null = new(SqlType.UnknownNull, _ => null, true);
        public static Plan Const(SqlType type, object? value) => new(type, _ => value);
    }

    /// <summary>The object rows come from, and the name the query uses for the first table.</summary>
    sealed record Source(Table Table, string? Exposed);

    sealed record Ctx(Session Session, IReadOnlyDictionary<string, TypedValue> Parameters, CancellationToken Ct, List<StatementOutput> Outputs);

    static readonly StringComparer NoCase = StringComparer.OrdinalIgnoreCase;

    public async Task<List<StatementOutput>> AnswerAsync(string sql, Session session,
        IReadOnlyDictionary<string, TypedValue> parameters, CancellationToken ct)
    {
        var ctx = new Ctx(session, parameters, ct, []);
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
                    ctx.Outputs.Add(new StatementOutput { Result = Select(select, ctx) });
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
                default: // SET, DECLARE, CREATE/DROP/INSERT, ...: nothing to return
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
        var source = from == null ? new Source(store.ServerProperties, null) : Resolve(from, ctes, ctx, 0);
        var rows = source.Table.Rows();
        if (from == null && rows.Count == 0) rows.Add(new object?[source.Table.Columns.Count]);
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
                return new Source(Find(function.SchemaObject, ctx), function.Alias?.Value);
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
    /// functions are answered directly; literals and parameters give their value; anything else reads the
    /// data column named like the alias (ISNULL/COALESCE then fall back to their other operands), else NULL.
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
