using System.Globalization;
using System.Text.RegularExpressions;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Pure logic for the histogram lookup: which probe query a predicate value needs, how to build it,
/// and how to read the rows back. No database access - so it is unit-testable in isolation.
/// </summary>
public static class HistogramLookup
{
    private static readonly Regex CollationName = new("^[A-Za-z0-9_]{1,128}$", RegexOptions.CultureInvariant);
    private static readonly Regex Number = new(@"^[+-]?(\d+(\.\d*)?|\.\d+)([eE][+-]?\d+)?$", RegexOptions.CultureInvariant);

    // --- Comparability ---

    /// <summary>
    /// Describes how the compiled value and the histogram's step values are made comparable, or
    /// null when the column type is not one the probe can handle (numerics, date/time and
    /// character types with a valid collation are covered; binary and the rest are not).
    /// </summary>
    public static HistogramComparison? ComparisonFor(string typeName, int precision, int scale, string? collation)
    {
        // A null type name gives a null switch value and falls to the default, so the result is
        // null.
        var type = typeName?.Trim().ToLowerInvariant();
        switch (type)
        {
            case "tinyint" or "smallint" or "int" or "bit" or "bigint" or "money" or "float" or "smallmoney" or "real" or "uniqueidentifier":
                return new HistogramComparison(type);
            case "decimal" or "numeric":
                // Clamped rather than trusted: the type expression is embedded in the probe.
                var p = Math.Clamp(precision, 1, 38);
                // Scale cannot exceed precision. Example: precision 50 and scale 60 become
                // decimal(38,38).
                return new HistogramComparison($"decimal({p},{Math.Clamp(scale, 0, p)})");
            case "datetime" or "date" or "smalldatetime":
                // Style 121 is "yyyy-MM-dd hh:mm:ss.mmm" - ISO, language-independent.
                return new HistogramComparison(type, 121);
            case "time" or "datetime2":
                // The fractional-seconds scale for these types is capped at 7, the most they
                // allow.
                return new HistogramComparison($"{type}({Math.Clamp(scale, 0, 7)})", 121);
            case "datetimeoffset":
                return new HistogramComparison($"datetimeoffset({Math.Clamp(scale, 0, 7)})");
            case "varchar" or "char":
                if (!IsValidCollation(collation)) return null;
                // Declared at the maximum width so neither side is ever truncated; the column's
                // collation is applied so the comparison follows the column's own ordering.
                return new HistogramComparison("varchar(8000)", Collation: collation);
            case "nvarchar" or "nchar":
                if (!IsValidCollation(collation)) return null;
                return new HistogramComparison("nvarchar(4000)", Collation: collation);
            default:
                // binary, xml, geography and all the rest: deliberately not probed.
                return null;
        }
    }

    /// <summary>
    /// The collation name is interpolated into the probe, so it must be nothing but the plain
    /// name characters - never a statement fragment.
    /// </summary>
    public static bool IsValidCollation(string? collation)
        => !string.IsNullOrEmpty(collation) && CollationName.IsMatch(collation);

    // --- SQL ---

    /// <summary>
    /// The probe: one row per histogram step, with the step value and both bounds converted into the
    /// comparison type and compared. The predicate values are converted with TRY_CONVERT, so a value
    /// that does not fit the type compares as unknown (NULL) rather than raising an error.
    /// </summary>
    public static string BuildHistogramSql(HistogramComparison comparison)
    {
        var type = comparison.TypeExpression;
        // The style is appended only for the date/time types that set one. For other types it
        // stays empty, which gives a plain two-argument CONVERT.
        var style = comparison.Style is { } s ? ", " + s.ToString(CultureInfo.InvariantCulture) : string.Empty;
        var collate = comparison.Collation is { } c ? " COLLATE " + c : string.Empty;
        // The collation is applied to the converted key so both sides of each comparison share it.
        // The value side gets the same COLLATE in the cross join.
        var converted = "CONVERT(" + type + ", h.range_high_key)" + collate;

        return $@"
                SELECT h.step_number,
                       CONVERT(NVARCHAR(4000), CONVERT({type}, h.range_high_key){style}) AS key_text,
                       h.range_rows,
                       h.equal_rows,
                       h.distinct_range_rows,
                       h.average_range_rows,
                       CASE WHEN h.range_high_key IS NULL THEN 1 ELSE 0 END AS is_null_step,
                       CASE WHEN h.range_high_key IS NULL THEN -1
                            WHEN v.value IS NULL THEN NULL
                            WHEN {converted} = v.value THEN 0
                            WHEN {converted} > v.value THEN 1
                            ELSE -1
                       END AS comparison,
                       CASE WHEN h.range_high_key IS NULL THEN -1
                            WHEN v.value2 IS NULL THEN NULL
                            WHEN {converted} = v.value2 THEN 0
                            WHEN {converted} > v.value2 THEN 1
                            ELSE -1
                       END AS comparison2
                FROM sys.dm_db_stats_histogram(@objId, @statsId) AS h
                CROSS JOIN (SELECT TRY_CONVERT({type}, @value{style}){collate} AS value,
                                   TRY_CONVERT({type}, @value2{style}){collate} AS value2) AS v
                ORDER BY h.step_number;";
    }

    /// <summary>
    /// The inline literal behind a compiled predicate value, restored to its literal form, or null
    /// when the value is not a plain inline literal. The value must be proven to be nothing but a
    /// literal first: a single string literal whose inner quotes are all doubled, or a plain numeric.
    /// </summary>
    public static string? UnwrapLiteral(string? literal)
    {
        if (string.IsNullOrWhiteSpace(literal)) return null;
        var s = literal.Trim();

        // SQL Server wraps longer literals as (N'...') - strip the parentheses.
        while (s.Length >= 2 && s[0] == '(' && s[^1] == ')')
            s = s[1..^1].Trim();

        // A NULL literal gives nothing to probe with, so it is reported the same way as a
        // non-literal.
        if (s.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return null;

        // The N prefix is dropped only when a quote follows it, so a bare numeric or a word
        // starting with N is left for the number check.
        if (s.Length >= 3 && (s[0] == 'N' || s[0] == 'n') && s[1] == '\'') s = s[1..];
        if (s.Length >= 2 && s[0] == '\'' && s[^1] == '\'')
        {
            var inner = s[1..^1];

            // Any quote left that is not a doubled one means the "string" was a closed
            // literal plus trailing SQL - refuse it outright.
            if (!inner.Replace("''", string.Empty).Contains('\''))
                return inner.Replace("''", "'");

            return null;
        }

        // Numeric literals: plain digits, optional decimal point, optional exponent.
        return Number.IsMatch(s) ? s : null;
    }

    /// <summary>
    /// The literal to probe with, or the reason there is none to be had. A literal is used as-is,
    /// a compiled parameter is unwrapped from its compiled value, and a name with no matching
    /// parameter is reported as a local variable.
    /// </summary>
    public static (string? Literal, HistogramMissingValue Missing) ValueFor(
        PlanPredicateValue predicate, IReadOnlyList<PlanParameter> parameters)
    {
        if (predicate.Literal is not null)
        {
            var unwrapped = UnwrapLiteral(predicate.Literal);
            return unwrapped is not null
                ? (unwrapped, HistogramMissingValue.None)
                : (null, HistogramMissingValue.NotALiteral);
        }

        if (predicate.ParameterName is not null)
        {
            // Parameter names match case-insensitively. If a name appears twice, the first match
            // wins.
            var parameter = parameters.FirstOrDefault(p =>
                string.Equals(p.Name, predicate.ParameterName, StringComparison.OrdinalIgnoreCase));
            // A name that is not among the plan's parameters can only be a local variable, whose
            // value the plan does not hold.
            if (parameter is null) return (null, HistogramMissingValue.LocalVariable);
            if (!parameter.HasValue) return (null, HistogramMissingValue.NoCompiledValue);
            var unwrapped = UnwrapLiteral(parameter.CompiledValue);
            return unwrapped is not null
                ? (unwrapped, HistogramMissingValue.None)
                : (null, HistogramMissingValue.NotALiteral);
        }

        // A predicate with neither a literal nor a parameter name is reported as not a literal.
        return (null, HistogramMissingValue.NotALiteral);
    }

    // --- Result selection ---

    /// <summary>
    /// The statistics the plan already used win, otherwise the most recently updated
    /// - a deterministic rule, never a silent guess.
    /// </summary>
    public static HistogramStatisticsCandidate? PickStatistics(
        IReadOnlyList<HistogramStatisticsCandidate> candidates, IReadOnlyCollection<string> usedByPlan)
    {
        if (candidates.Count == 0) return null;

        // The first candidate in list order that the plan used wins, even if another used one is
        // newer.
        var fromPlan = candidates.FirstOrDefault(c => usedByPlan.Contains(c.Name, StringComparer.OrdinalIgnoreCase));
        // Candidates with no update time sort last. Ties keep the input order, because
        // OrderByDescending is stable.
        return fromPlan ?? candidates.OrderByDescending(c => c.LastUpdated ?? DateTime.MinValue).First();
    }

    /// <summary>
    /// Per column: one query for each exact match, and one range query combining the first lower
    /// and the first upper bound.
    /// </summary>
    public static List<HistogramQuery> QueriesFor(IEnumerable<PlanPredicateValue> predicates)
    {
        var queries = new List<HistogramQuery>();
        foreach (var columnGroup in predicates
                     .Where(p => p.CompareOp is "EQ" or "GT" or "GE" or "LT" or "LE")
                     .GroupBy(p => (Schema: p.Schema.ToUpperInvariant(),
                         Table: p.Table.ToUpperInvariant(), Column: p.Column.ToUpperInvariant())))
        {
            foreach (var exact in columnGroup.Where(p => p.IsEquality))
                queries.Add(new HistogramQuery { Equality = exact });

            // Only the first lower and first upper bound per column are used, and any later ones
            // are ignored. A query may carry just one side when the other is missing.
            var lower = columnGroup.FirstOrDefault(p => p.CompareOp is "GT" or "GE");
            var upper = columnGroup.FirstOrDefault(p => p.CompareOp is "LT" or "LE");
            if (lower is not null || upper is not null)
                queries.Add(new HistogramQuery { Lower = lower, Upper = upper });
        }

        return queries;
    }

    // --- Range estimate ---

    /// <summary>
    /// Walks the (non-NULL) histogram steps in key order and sums the rows that fall in the range.
    /// A step whose boundary key satisfies the bounds contributes its equal rows; a step whose
    /// range lies wholly inside the bounds contributes its range rows to both the minimum and the
    /// maximum, and a step the bound falls inside contributes its range rows to the maximum only.
    /// <para>
    /// Each step is also classified (IsMatch / InRange) against the same bounds, so the report and
    /// the raw result can show the data the verdict rests on.
    /// </para>
    /// </summary>
    public static HistogramRangeEstimate EstimateRange(
        IReadOnlyList<HistogramStep> steps, string firstOp, string? secondOp)
    {
        // The flags are cleared on every step, NULL step included, so a rerun on the same steps
        // keeps no stale marks.
        foreach (var step in steps)
        {
            step.IsMatch = false;
            step.InRange = false;
        }

        var ordered = steps.Where(s => !s.IsNullStep).OrderBy(s => s.StepNumber).ToList();
        // A single NULL comparison makes the whole walk untrustworthy, because TRY_CONVERT failed
        // for the value. The result is then marked not comparable and no rows are reported.
        if (ordered.Count == 0 || ordered.Any(s => s.Comparison is null) ||
            (secondOp is not null && ordered.Any(s => s.SecondComparison is null)))
            return new HistogramRangeEstimate { Comparable = false };

        double minRows = 0;
        double maxRows = 0;
        // Seeded with -1 so the first step behaves as if a boundary below the value came before
        // it. A value under the first key then makes that step's range Partial.
        var previousFirst = -1;
        var previousSecond = -1;

        foreach (var step in ordered)
        {
            var first = step.Comparison!.Value;
            var (keyPart, rangePart) = Parts(first, previousFirst, firstOp);
            if (secondOp is not null)
            {
                // Both bounds get the same per-step split, and Both keeps a part only where both
                // admit it. Full and Partial give Partial; anything with None gives None.
                var (secondKeyPart, secondRangePart) = Parts(step.SecondComparison!.Value, previousSecond, secondOp);
                // Both bounds must admit a part of the step for it to count.
                keyPart = Both(keyPart, secondKeyPart);
                rangePart = Both(rangePart, secondRangePart);
            }

            // The minimum counts only rows that are certainly in range. Partial range rows add to
            // the maximum alone, so MinRows never exceeds MaxRows.
            if (keyPart == Part.Full) minRows += step.EqualRows;
            if (rangePart == Part.Full) minRows += step.RangeRows;

            if (keyPart == Part.Full) maxRows += step.EqualRows;
            if (rangePart != Part.None) maxRows += step.RangeRows;

            // A step with rows the range returns is wholly in range when every part holding rows
            // is admitted, and only a partial match otherwise.
            var matching = (keyPart == Part.Full && step.EqualRows > 0) ||
                (rangePart != Part.None && step.RangeRows > 0);
            // A part holding zero rows counts as admitted, so an empty part does not downgrade an
            // otherwise full step to IsMatch.
            var contributing = (keyPart == Part.Full || step.EqualRows == 0) &&
                (rangePart == Part.Full || step.RangeRows == 0);
            if (matching)
            {
                if (contributing) step.InRange = true;
                else step.IsMatch = true;
            }

            previousFirst = first;
            // A missing second comparison is stored as -1, matching the seed used before the first
            // step.
            previousSecond = step.SecondComparison ?? -1;
        }

        var estimate = new HistogramRangeEstimate { Comparable = true, MinRows = minRows, MaxRows = maxRows };

        // A lower bound above every boundary key, or an upper bound below every one, lies outside
        // the histogram entirely; flag it so the estimate is not read as data.
        estimate.LowerBoundAboveHistogram = (IsLower(firstOp) && ordered.All(s => s.Comparison < 0)) ||
            (secondOp is not null && IsLower(secondOp) && ordered.All(s => s.SecondComparison < 0));
        estimate.UpperBoundBelowHistogram = (IsUpper(firstOp) && ordered.All(s => s.Comparison > 0)) ||
            (secondOp is not null && IsUpper(secondOp) && ordered.All(s => s.SecondComparison > 0));

        return estimate;
    }

    /// <summary>
    /// How much of a step a bound admits: all of it, part of it (the bound falls inside the step),
    /// or none of it.
    /// </summary>
    private enum Part { None, Partial, Full }

    private static Part Both(Part a, Part b)
        => a == Part.None || b == Part.None ? Part.None : a == Part.Full && b == Part.Full ? Part.Full : Part.Partial;

    private static bool IsLower(string op) => op is "GT" or "GE";

    private static bool IsUpper(string op) => op is "LT" or "LE";

    /// <summary>
    /// Returns how much of one step a single bound admits, as (boundary key, range rows).
    /// comparison is the step key against the value: -1 below, 0 equal, 1 above; previousComparison
    /// is the same for the prior step, -1 before the first. Example for LT: previous -1 and current
    /// 1 puts the value inside the step, so the key is None and the range is Partial.
    /// </summary>
    private static (Part Key, Part Range) Parts(int comparison, int previousComparison, string op)
    {
        // Whether the step's own boundary key satisfies the bound.
        var keyInRange = op switch
        {
            "LT" => comparison < 0,
            "LE" => comparison <= 0,
            "GT" => comparison > 0,
            "GE" => comparison >= 0,
            _ => false
        };

        // The rows strictly between the previous boundary and this one: partly in range when the
        // value falls inside the step, otherwise wholly on one side of the bound.
        var range = previousComparison < 0 && comparison > 0 ? Part.Partial
            : comparison <= 0 ? (IsUpper(op) ? Part.Full : Part.None)
                : IsLower(op) ? Part.Full : Part.None;
        return (keyInRange ? Part.Full : Part.None, range);
    }

    // --- Locating a value in the histogram ---

    /// <summary>
    /// Where a literal sits against the same column's histogram, by comparing it against every
    /// step's range_high_key in step order: the first step it is not greater than holds it -
    /// exactly on a boundary (EQ_ROWS), strictly between two boundaries (RANGE_ROWS, the literal's
    /// position unknowable within the step), above the last step, or below the first. The NULL step
    /// never matches a literal; empty or non-comparable input yields NotComparable with no step.
    /// </summary>
    public static (HistogramValuePosition Position, HistogramStep? Step, double? RowsAt) Locate(IReadOnlyList<HistogramStep> steps)
    {
        var ordered = steps.OrderBy(s => s.StepNumber).Where(s => !s.IsNullStep).ToList();
        if (ordered.Count == 0 || ordered.Any(s => s.Comparison is null))
            return (HistogramValuePosition.NotComparable, null, null);

        // The first step whose key is at or above the value. This relies on the steps being in
        // ascending key order by step number.
        var step = ordered.FirstOrDefault(s => s.Comparison >= 0);
        // The last step is returned for context, but there are no rows at the position.
        if (step is null) return (HistogramValuePosition.AboveLastStep, ordered[^1], null);
        if (step.Comparison == 0) return (HistogramValuePosition.OnStep, step, step.EqualRows);
        // Not greater than the first key, yet not equal to it, means the value is below every
        // boundary. The first step's range rows are then not used as the estimate.
        return ReferenceEquals(step, ordered[0])
            ? (HistogramValuePosition.BelowFirstStep, step, null)
            : (HistogramValuePosition.InsideStep, step, step.AverageRangeRows);
    }
}
