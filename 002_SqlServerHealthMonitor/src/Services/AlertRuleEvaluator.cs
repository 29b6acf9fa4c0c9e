using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// The threshold test of an alert rule, by its Condition ("GreaterThan", "GreaterThanOrEqual",
/// "LessThan", "LessThanOrEqual", "Equals"; anything else counts as GreaterThan).
/// </summary>
public static class AlertRuleEvaluator
{
    public static bool ShouldTriggerAlert(double value, AlertRule rule) => rule.Condition switch
    {
        "GreaterThanOrEqual" => value >= rule.Threshold,
        "LessThan" => value < rule.Threshold,
        "LessThanOrEqual" => value <= rule.Threshold,
        "Equals" => value.Equals(rule.Threshold),
        _ => value > rule.Threshold,
    };

    /// <summary>
    /// Back to normal: on the good side of the resolve point, or of the raise threshold when no
    /// resolve point is set. For a "LessThan" rule the good side is above.
    /// </summary>
    public static bool IsBelowResolveThreshold(double value, AlertRule rule)
    {
        var resolveAt = rule.ResolveThreshold ?? rule.Threshold;
        return rule.Condition switch
        {
            "LessThan" or "LessThanOrEqual" => value > resolveAt || (rule.ResolveThreshold == null && !ShouldTriggerAlert(value, rule)),
            "Equals" => !value.Equals(resolveAt),
            _ => value < resolveAt || (rule.ResolveThreshold == null && !ShouldTriggerAlert(value, rule)),
        };
    }
}
