namespace QueryAnalysis.Core.Models
{
    /// <summary>
    /// The literal or parameter a predicate compared a column against, plus the
    /// database, schema and table of the column reference when known.
    /// </summary>
    public class PlanPredicateValue
    {
        public string? Literal { get; set; }
        public string? ParameterName { get; set; }
        public string Database { get; set; } = string.Empty;
        public string Schema { get; set; } = string.Empty;
        public string Table { get; set; } = string.Empty;
        public string Column { get; set; } = string.Empty;
        /// <summary>
        /// EQ, NE, GT, GE, LT and LE become symbols in Display; any other code is shown verbatim,
        /// and only "EQ" counts as equality.
        /// </summary>
        public string CompareOp { get; set; } = string.Empty;

        public bool IsEquality => CompareOp == "EQ";

        /// <summary>
        /// Literal wins over ParameterName, e.g. "Status = 3"; with both null the text ends in a
        /// trailing space.
        /// </summary>
        public string Display => $"{Column} {Symbol} {Literal ?? ParameterName}";

        public string DisplayWith(string value) => $"{Column} {Symbol} {value}";

        private string Symbol => CompareOp switch
        {
            "EQ" => "=",
            "NE" => "<>",
            "GT" => ">",
            "GE" => ">=",
            "LT" => "<",
            "LE" => "<=",
            _ => CompareOp,
        };
    }
}
