/*
 * Records seven SET options for a plan, each null when unknown, and reports which known values
 * depart from an expected setting. Both lists are built anew on every read through the same
 * Differs helper, so callers always get a fresh list. DifferencesText joins the first list for
 * display.
 */
using System.Collections.Generic;

namespace QueryAnalysis.Core.Models;

public class PlanSetOptions
{
    public bool? AnsiNulls { get; set; }
    public bool? AnsiPadding { get; set; }
    public bool? AnsiWarnings { get; set; }
    public bool? ArithAbort { get; set; }
    public bool? ConcatNullYieldsNull { get; set; }
    public bool? NumericRoundAbort { get; set; }
    public bool? QuotedIdentifier { get; set; }

    /// <summary>
    /// The subset that actually differs from SSMS's defaults — an application running with
    /// something else is the interesting case. NUMERIC_ROUNDABORT defaults OFF; the rest ON.
    /// </summary>
    public List<string> DifferencesFromSsms
    {
        get
        {
            var found = new List<string>();
            Differs(found, "ANSI_NULLS", AnsiNulls, expected: true);
            Differs(found, "ANSI_PADDING", AnsiPadding, expected: true);
            Differs(found, "ANSI_WARNINGS", AnsiWarnings, expected: true);
            Differs(found, "ARITHABORT", ArithAbort, expected: true);
            Differs(found, "CONCAT_NULL_YIELDS_NULL", ConcatNullYieldsNull, expected: true);
            Differs(found, "NUMERIC_ROUNDABORT", NumericRoundAbort, expected: false);
            Differs(found, "QUOTED_IDENTIFIER", QuotedIdentifier, expected: true);
            return found;
        }
    }

    /// <summary>
    /// Runs the same checks as DifferencesFromSsms except ARITHABORT, so ARITHABORT OFF appears
    /// there but never here.
    /// </summary>
    public List<string> IndexBlockingOptions
    {
        get
        {
            var found = new List<string>();
            Differs(found, "ANSI_NULLS", AnsiNulls, expected: true);
            Differs(found, "ANSI_PADDING", AnsiPadding, expected: true);
            Differs(found, "ANSI_WARNINGS", AnsiWarnings, expected: true);
            Differs(found, "CONCAT_NULL_YIELDS_NULL", ConcatNullYieldsNull, expected: true);
            Differs(found, "NUMERIC_ROUNDABORT", NumericRoundAbort, expected: false);
            Differs(found, "QUOTED_IDENTIFIER", QuotedIdentifier, expected: true);
            return found;
        }
    }

    /// <summary>
    /// Empty when nothing differs; otherwise a string such as "ANSI_NULLS OFF, ARITHABORT OFF".
    /// </summary>
    public string DifferencesText => string.Join(", ", DifferencesFromSsms);

    private static void Differs(List<string> found, string name, bool? actual, bool expected)
    {
        // A null option is skipped and never reported. A known value that differs is added with
        // its actual state, so NumericRoundAbort set to true yields "NUMERIC_ROUNDABORT ON".
        if (actual is { } value && value != expected) found.Add(name + (value ? " ON" : " OFF"));
    }
}
