using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Compares a missing-index suggestion with the indexes already on its table and says whether it
/// is covered already (Redundant), whether an existing index can be widened to serve it (Extend),
/// or whether it needs an index of its own (CreateNew). Pure and offline.
/// </summary>
public static class IndexMergeAdvisor
{
    private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// "[A], [B]" (as the DMV and the plans write it) or "A,B" becomes the bare names A and B.
    /// Null or blank gives nothing.
    /// </summary>
    public static IEnumerable<string> SplitColumns(string? columnList) =>
        string.IsNullOrWhiteSpace(columnList)
            ? Enumerable.Empty<string>()
            : columnList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(MissingIndexScriptBuilder.Unquote)
                .Where(name => name.Length > 0);

    /// <summary>
    /// The suggestion's key is its equality columns (in any order) followed by its inequality
    /// columns (in order); its INCLUDE list needs only to be present somewhere in an existing index.
    /// A clustered index carries every column, so it always covers the includes. One merge option
    /// is given per existing index that shares a column with the suggestion.
    /// </summary>
    public static (List<string> Conflicts, List<IndexMergeOption> MergeOptions, string OverallAction) Advise(
        List<ExistingIndexInfo> existing, string schemaName, string tableName,
        string equalityColumns, string inequalityColumns, string includedColumns)
    {
        var eq = SplitColumns(equalityColumns).Distinct(Names).ToList();
        var ineq = SplitColumns(inequalityColumns).Where(c => !eq.Contains(c, Names)).Distinct(Names).ToList();
        var keys = eq.Concat(ineq).ToList();
        var includes = SplitColumns(includedColumns).Where(c => !keys.Contains(c, Names)).Distinct(Names).ToList();
        var table = $"{MissingIndexScriptBuilder.Quote(string.IsNullOrWhiteSpace(schemaName) ? "dbo" : schemaName)}.{MissingIndexScriptBuilder.Quote(tableName)}";

        var conflicts = new List<string>();
        var options = new List<IndexMergeOption>();
        var redundant = false;
        var extend = false;

        foreach (var index in existing ?? new List<ExistingIndexInfo>())
        {
            var existingKeys = SplitColumns(index.KeyColumns).ToList();
            var existingIncludes = SplitColumns(index.IncludeColumns).ToList();
            var shared = keys.Concat(includes).Where(c => existingKeys.Contains(c, Names) || existingIncludes.Contains(c, Names)).ToList();
            if (keys.Count == 0 || shared.Count == 0)
                continue;

            conflicts.Add($"{index.IndexName} already holds {string.Join(", ", shared)}.");
            var clustered = index.TypeDesc.Contains("CLUSTERED", StringComparison.OrdinalIgnoreCase)
                            && !index.TypeDesc.Contains("NONCLUSTERED", StringComparison.OrdinalIgnoreCase);
            var missingIncludes = clustered
                ? new List<string>()
                : includes.Where(c => !existingKeys.Contains(c, Names) && !existingIncludes.Contains(c, Names)).ToList();
            var option = new IndexMergeOption { ExistingIndexName = index.IndexName };

            if (existingKeys.Count >= keys.Count && LeadingKeysMatch(existingKeys, eq, ineq, keys.Count))
            {
                option.Relation = existingKeys.Count == keys.Count
                    ? missingIncludes.Count == 0 ? "ExactDuplicate" : "SameKeyExtendIncludes"
                    : "SuggestionIsPrefix";
                if (missingIncludes.Count == 0)
                {
                    redundant = true;
                    option.Recommendation = $"{index.IndexName} already serves this access pattern; do not create the suggested index.";
                }
                else
                {
                    extend = true;
                    option.Recommendation = $"Add {string.Join(", ", missingIncludes)} to the INCLUDE list of {index.IndexName} instead of creating a second index.";
                    option.AlterSql = Rebuild(index, table, existingKeys, existingIncludes.Concat(missingIncludes));
                }
            }
            else if (existingKeys.Count < keys.Count && existingKeys.Count > 0 && LeadingKeysMatch(existingKeys, eq, ineq, existingKeys.Count))
            {
                option.Relation = "ExistingIsPrefix";
                if (clustered || index.IsUnique)
                {
                    // Widening a unique or clustered key changes what it guarantees or rebuilds every index.
                    option.Recommendation = $"{index.IndexName} starts with the same key columns but is {(clustered ? "the clustered index" : "unique")}; widening it would change it, so create the new index separately.";
                }
                else
                {
                    // The existing key stays in front, in its own order, so its current seeks keep working.
                    var widened = existingKeys.Concat(keys.Where(c => !existingKeys.Contains(c, Names))).ToList();
                    extend = true;
                    option.Recommendation = $"Widen {index.IndexName} to the suggested key; it keeps serving its current queries.";
                    option.AlterSql = Rebuild(index, table, widened,
                        existingIncludes.Concat(includes).Where(c => !widened.Contains(c, Names)));
                }
            }
            else
            {
                option.Relation = "PartialOverlap";
                option.Recommendation = $"{index.IndexName} shares {string.Join(", ", shared)}, but its key columns do not line up with the suggested key; a separate index is needed for this access pattern.";
            }
            options.Add(option);
        }

        return (conflicts, options, redundant ? "Redundant" : extend ? "Extend" : "CreateNew");
    }

    /// <summary>
    /// Whether the first <paramref name="count"/> existing key columns are the suggestion's first
    /// <paramref name="count"/> key columns: the equality ones in any order, then the inequality ones in order.
    /// </summary>
    private static bool LeadingKeysMatch(List<string> existingKeys, List<string> eq, List<string> ineq, int count)
    {
        var equality = new HashSet<string>(eq, Names);
        for (var i = 0; i < count; i++)
        {
            var matches = i < eq.Count ? equality.Remove(existingKeys[i]) : Names.Equals(existingKeys[i], ineq[i - eq.Count]);
            if (!matches) return false;
        }
        return true;
    }

    private static string Rebuild(ExistingIndexInfo index, string table, IEnumerable<string> keys, IEnumerable<string> includes)
    {
        var includeList = includes.Distinct(Names).Select(MissingIndexScriptBuilder.Quote).ToList();
        return $"CREATE {(index.IsUnique ? "UNIQUE " : "")}NONCLUSTERED INDEX {MissingIndexScriptBuilder.Quote(index.IndexName)} ON {table} " +
               $"({string.Join(", ", keys.Select(MissingIndexScriptBuilder.Quote))})" +
               (includeList.Count > 0 ? $" INCLUDE ({string.Join(", ", includeList)})" : "") +
               " WITH (DROP_EXISTING = ON);";
    }
}
