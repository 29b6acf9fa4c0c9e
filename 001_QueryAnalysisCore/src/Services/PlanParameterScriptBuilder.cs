using System.Text;
using System.Text.RegularExpressions;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Turns the plan's declared, compile-time parameter values into a declaration
/// block that can be pasted above the procedure text.
/// </summary>
public static class PlanParameterScriptBuilder
{
    // Names and type words come out of SQL Server's showplan, not out of our own code,
    // but they end up inside a DECLARE statement in a script, so nothing gets through
    // unless it looks like a legal SQL Server identifier and a legal type.
    private static readonly Regex NamePattern = new(@"^@[A-Za-z_@#][A-Za-z0-9_@#$]*$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts forms such as "int", "nvarchar(max)", "decimal(18, 2)" or a schema-qualified
    /// "dbo.MyType".
    /// </summary>
    private static readonly Regex TypePattern = new(
        @"^[A-Za-z][A-Za-z0-9_ ]*(\.[A-Za-z][A-Za-z0-9_]*)?(\(\s*(\d+|max)\s*(,\s*\d+\s*)?\))?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // Compile-time values must be a single SQL literal: NULL, a number, a binary value, a GUID
    // or a quoted string with embedded quotes doubled, optionally in parentheses.
    private static readonly Regex ValuePattern = new(
        @"^\(?\s*(NULL|[-+]?\d+(\.\d+)?([eE][-+]?\d+)?|0x[0-9A-Fa-f]*|\{guid'[0-9A-Fa-f-]*'\}|N?'([^']|'')*')\s*\)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string BuildDeclareBlock(IEnumerable<PlanParameter> parameters)
    {
        if (parameters == null)
        {
            return string.Empty;
        }

        var lines = new List<string>();
        foreach (var parameter in parameters)
        {
            // A name that fails the pattern is dropped without any line, because the name is
            // echoed into the script below and must never carry line breaks or other text.
            if (!NamePattern.IsMatch(parameter.Name ?? string.Empty))
            {
                continue;
            }
            if (!TypePattern.IsMatch(parameter.DataType ?? string.Empty))
            {
                // No DECLARE is possible without a type, so only a comment marks the parameter.
                lines.Add($"-- {parameter.Name}: the plan does not give a data type");
                continue;
            }

            // A value that is missing or fails the literal pattern still yields a DECLARE, just
            // without an initializer.
            if (parameter.HasValue && ValuePattern.IsMatch(parameter.CompiledValue ?? string.Empty))
            {
                lines.Add($"DECLARE {parameter.Name} {parameter.DataType} = {parameter.CompiledValue};");
            }
            else
            {
                lines.Add($"DECLARE {parameter.Name} {parameter.DataType};" +
                          $"  -- no compile-time value in the plan; fill in a realistic one");
            }
        }

        // When every parameter was dropped, the result matches a null input.
        if (lines.Count == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        foreach (var line in lines)
        {
            sb.AppendLine(line);
        }
        return sb.ToString();
    }
}
