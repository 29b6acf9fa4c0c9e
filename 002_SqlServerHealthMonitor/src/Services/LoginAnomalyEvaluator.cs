namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Thresholds that decide how far above a login's hour-of-week baseline an observed
/// row count has to sit before it is worth reporting.
/// </summary>
public class LoginAnomalyThresholds
{
    /// <summary>
    /// Samples of a given login and hour of the week needed before anything about it is
    /// reported at all.
    /// </summary>
    public int MinSamples { get; set; } = 20;

    /// <summary>
    /// Below this many rows returned nothing is reported.
    /// </summary>
    public long MinRowsReturned { get; set; } = 50000;

    /// <summary>
    /// Standard deviations above the baseline average at which a result rates Notable.
    /// </summary>
    public double SigmaNotable { get; set; } = 3.0;

    /// <summary>
    /// Standard deviations above the average at which a result rates High.
    /// </summary>
    public double SigmaHigh { get; set; } = 5.0;

    /// <summary>
    /// For a pattern so flat that its standard deviation collapses toward zero, a ratio
    /// over its average does the work that a sigma score cannot.
    /// </summary>
    public double FlatBaselineFactor { get; set; } = 10.0;
}

/// <summary>
/// How anomalous a login's volume in one hour of one week is, measured against that same
/// login's own history.
/// </summary>
public sealed class LoginAnomalyVerdict
{
    public LoginAnomalyLevel Level { get; init; }

    /// <summary>Null when the pattern was flat enough that a sigma score was not the right measure.</summary>
    public double? Sigma { get; init; }

    public double Observed { get; init; }

    public double Expected { get; init; }

    public string Reason { get; init; } = string.Empty;
}

/// <summary>
/// Pure statistics, kept free of any database so the part that decides what the numbers
/// mean is testable without a server behind it.
/// </summary>
public static class LoginAnomalyEvaluator
{
    public static LoginAnomalyVerdict Evaluate(double observedRows, double baselineAvg, double baselineStdDev, int sampleCount, LoginAnomalyThresholds thresholds)
    {
        // The sample count is checked before the row floor, so a login without enough history
        // reports the history reason even when its volume is tiny.
        if (sampleCount < thresholds.MinSamples)
        {
            return new LoginAnomalyVerdict
            {
                Level = LoginAnomalyLevel.None,
                Reason = $"Not enough history yet ({sampleCount}/{thresholds.MinSamples} observations)",
                Observed = observedRows,
                Expected = baselineAvg
            };
        }

        // The floor applies to the flat and sigma paths alike, so a small count is never reported,
        // however far it sits from its baseline.
        if (observedRows < thresholds.MinRowsReturned)
            return new LoginAnomalyVerdict { Level = LoginAnomalyLevel.None, Reason = "Below the reporting floor", Observed = observedRows, Expected = baselineAvg };

        // A standard deviation at or below 0.0001 counts as flat, because dividing by it would
        // give an enormous sigma for any small rise. For example, an average of 6000 rows and an
        // observed 60000 gives a factor of 10, which reaches the default factor and rates High.
        if (baselineStdDev <= 0.0001)
        {
            // Flat history: a ratio takes over where a sigma score would blow up, and a
            // baseline of zero rows counts as an unbounded rise.
            var factor = baselineAvg <= 0 ? double.PositiveInfinity : observedRows / baselineAvg;
            if (factor >= thresholds.FlatBaselineFactor)
            {
                return new LoginAnomalyVerdict
                {
                    Level = LoginAnomalyLevel.High,
                    Reason = baselineAvg <= 0
                        ? "This login has never returned rows in this hour of the week before"
                        : $"{factor:F0}x its usual volume for this hour of the week (which is normally flat)",
                    Observed = observedRows,
                    Expected = baselineAvg
                };
            }

            return new LoginAnomalyVerdict { Level = LoginAnomalyLevel.None, Reason = "Within the usual flat range", Observed = observedRows, Expected = baselineAvg };
        }

        // Only reached with a standard deviation above 0.0001, so the division stays finite. For
        // example, an average of 40000, a deviation of 5000 and 70000 observed give 6.0 sigma.
        var sigma = (observedRows - baselineAvg) / baselineStdDev;

        // The High check has to come before the Notable one. SigmaHigh is meant to be above
        // SigmaNotable, or Notable can never be returned.
        if (sigma >= thresholds.SigmaHigh)
            return new LoginAnomalyVerdict { Level = LoginAnomalyLevel.High, Reason = $"{sigma:F1} sigma above its usual volume for this hour of the week", Sigma = sigma, Observed = observedRows, Expected = baselineAvg };

        if (sigma >= thresholds.SigmaNotable)
            return new LoginAnomalyVerdict { Level = LoginAnomalyLevel.Notable, Reason = $"{sigma:F1} sigma above its usual volume for this hour of the week", Sigma = sigma, Observed = observedRows, Expected = baselineAvg };

        return new LoginAnomalyVerdict { Level = LoginAnomalyLevel.None, Reason = "Within the usual range", Sigma = sigma, Observed = observedRows, Expected = baselineAvg };
    }
}
