/*
 * Plain data holders with no logic, whose strings default to empty: one describes an index already
 * on a table, with its key and included columns each held as one string, plus its read and write
 * counts; the other links an existing index by name to a relation, a recommendation and an ALTER
 * text.
 */
namespace QueryAnalysis.Core.Models
{
    public class ExistingIndexInfo
    {
        public string IndexName { get; set; } = string.Empty;
        public bool IsUnique { get; set; }
        public string TypeDesc { get; set; } = string.Empty;
        public string KeyColumns { get; set; } = string.Empty;
        public string IncludeColumns { get; set; } = string.Empty;
        public long UserReads { get; set; }
        public long UserWrites { get; set; }
    }

    public class IndexMergeOption
    {
        public string ExistingIndexName { get; set; } = string.Empty;
        public string Relation { get; set; } = string.Empty;
        public string Recommendation { get; set; } = string.Empty;
        public string AlterSql { get; set; } = string.Empty;
    }
}
