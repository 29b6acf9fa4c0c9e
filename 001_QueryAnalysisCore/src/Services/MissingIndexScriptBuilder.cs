using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Writes the CREATE INDEX script for a missing-index suggestion. Column lists arrive already
/// quoted ("[A], [B]"); schema and table names arrive bare.
/// </summary>
public static class MissingIndexScriptBuilder
{
    /// <summary>
    /// Key columns are the equality columns, then the inequality ones. The name is
    /// IX_&lt;table&gt;_&lt;first key column&gt;, so the same suggestion always gives the same text. With no
    /// key columns nothing can be built and the result is empty; an empty schema means dbo.
    /// </summary>
    public static string BuildCreateIndex(MissingIndexSuggestion suggestion)
    {
        var keyLists = new[] { suggestion.EqualityColumns, suggestion.InequalityColumns }
            .Where(list => !string.IsNullOrWhiteSpace(list)).ToList();
        if (keyLists.Count == 0 || string.IsNullOrWhiteSpace(suggestion.TableName))
            return string.Empty;

        var table = Unquote(suggestion.TableName);
        var schema = string.IsNullOrWhiteSpace(suggestion.SchemaName)
            ? Quote("dbo")
            : string.Join(".", suggestion.SchemaName.Split('.').Select(part => Quote(Unquote(part))));
        var target = string.IsNullOrWhiteSpace(suggestion.DatabaseName)
            ? $"{schema}.{Quote(table)}"
            : $"{Quote(Unquote(suggestion.DatabaseName))}.{schema}.{Quote(table)}";

        var firstKey = Unquote(keyLists[0].Split(',')[0].Trim()).Replace(" ", string.Empty);
        var statement = $"CREATE NONCLUSTERED INDEX {Quote($"IX_{table}_{firstKey}")} ON {target} ({string.Join(", ", keyLists)})";
        if (!string.IsNullOrWhiteSpace(suggestion.IncludedColumns))
            statement += $" INCLUDE ({suggestion.IncludedColumns})";
        return statement + ";";
    }

    /// <summary>Closing brackets are doubled, so a]b becomes [a]]b].</summary>
    public static string Quote(string name) => "[" + (name ?? string.Empty).Replace("]", "]]") + "]";

    /// <summary>
    /// Strips one pair of surrounding brackets and un-doubles "]]". A name without brackets comes
    /// back as it is, so unquoting twice changes nothing.
    /// </summary>
    public static string Unquote(string name)
    {
        var trimmed = (name ?? string.Empty).Trim();
        return trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[^1] == ']'
            ? trimmed[1..^1].Replace("]]", "]")
            : trimmed;
    }
}
