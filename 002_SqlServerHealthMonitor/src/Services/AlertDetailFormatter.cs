using System.Globalization;
using System.Text.Json;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Turns an alert's stored context (<see cref="AlertInstance.AdditionalData"/>, a JSON object)
/// into the lines and headline that every notification channel shows.
/// </summary>
public static class AlertDetailFormatter
{
    /// <summary>Alerts about an event rather than a measured value: a threshold says nothing there.</summary>
    private static readonly HashSet<MetricType> EventTypes = new()
    {
        MetricType.ServerUnreachable, MetricType.ErrorLogEvent, MetricType.BackupRpo,
        MetricType.LoginAnomaly, MetricType.QueryPlanRegression,
    };

    /// <summary>Context properties that say in words what happened, in order of preference.</summary>
    private static readonly string[] HeadlineKeys = { "summary", "reason", "sampleMessage", "message" };

    public static AlertDetail Describe(AlertInstance alert, AlertRule rule, CultureInfo culture)
    {
        var lines = new List<(string Label, string Value)>();
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(alert.AdditionalData) ? "{}" : alert.AdditionalData);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
                foreach (var property in document.RootElement.EnumerateObject())
                    lines.Add((property.Name, property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() ?? string.Empty : property.Value.GetRawText()));
        }
        catch (JsonException)
        {
            // Context that is not JSON is shown as it is.
            lines.Add(("context", alert.AdditionalData));
        }

        var isEvent = EventTypes.Contains(rule.MetricType);
        var headline = HeadlineKeys.Select(key => lines.FirstOrDefault(l => l.Label == key).Value).FirstOrDefault(v => !string.IsNullOrEmpty(v));
        return new AlertDetail
        {
            Headline = headline ?? string.Empty,
            Lines = lines,
            SubjectSuffix = isEvent ? headline ?? string.Empty : alert.ActualValue.ToString("F2", culture),
            HasMeaningfulThreshold = !isEvent,
        };
    }
}
