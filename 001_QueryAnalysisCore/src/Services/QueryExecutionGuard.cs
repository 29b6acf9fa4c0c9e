using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Whether a batch may be executed for real, and if not, why.
/// </summary>
/// <param name="IsReadOnly">True when every statement only reads.</param>
/// <param name="Reason">Why the batch was refused; for a read-only batch, a short confirmation.</param>
/// <param name="StatementKind">The refused statement's kind (DML, DDL, EXEC, SELECT INTO, PARSE, OTHER); null when read-only.</param>
public sealed record ExecutionVerdict(bool IsReadOnly, string Reason, string? StatementKind = null);

/// <summary>
/// Decides, before a connection is opened, whether a batch is safe to run with its actual plan
/// captured: only SELECT statements without INTO, with DECLARE and SET of variables beside them.
/// </summary>
public static class QueryExecutionGuard
{
    public static ExecutionVerdict Inspect(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return new ExecutionVerdict(false, "The batch is empty.", "PARSE");

        var parser = new TSql170Parser(initialQuotedIdentifiers: true);
        using var reader = new StringReader(sql);
        var fragment = parser.Parse(reader, out var errors);
        if (errors.Count > 0)
            return new ExecutionVerdict(false, $"The batch does not parse: {errors[0].Message} (line {errors[0].Line}).", "PARSE");

        var statements = (fragment as TSqlScript)?.Batches.SelectMany(b => b.Statements).ToList() ?? [];
        foreach (var statement in statements)
        {
            var refusal = statement switch
            {
                SelectStatement { Into: not null } => ("SELECT INTO", "SELECT … INTO creates and fills a table."),
                SelectStatement or DeclareVariableStatement or SetVariableStatement => default,
                InsertStatement or UpdateStatement or DeleteStatement or MergeStatement
                    or TruncateTableStatement or BulkInsertStatement => ("DML", "It changes data."),
                ExecuteStatement => ("EXEC", "A procedure or dynamic SQL can do anything."),
                _ when statement.GetType().Name.StartsWith("Create") || statement.GetType().Name.StartsWith("Alter")
                    || statement.GetType().Name.StartsWith("Drop") => ("DDL", "It changes the schema."),
                _ => ("OTHER", "Only SELECT statements are run."),
            };
            if (refusal != default)
                return new ExecutionVerdict(false,
                    $"Not executed: {statement.GetType().Name.Replace("Statement", string.Empty)} at line {statement.StartLine}. {refusal.Item2}",
                    refusal.Item1);
        }

        return statements.OfType<SelectStatement>().Any()
            ? new ExecutionVerdict(true, "Read-only SELECT batch.")
            : new ExecutionVerdict(false, "The batch holds no SELECT statement.", "OTHER");
    }
}
