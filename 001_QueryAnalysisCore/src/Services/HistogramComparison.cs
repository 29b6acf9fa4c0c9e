using Microsoft.Data.SqlClient;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>Comparison context for the histogram tab: type, style and collation for scalar/datetime values.</summary>
public sealed record HistogramComparison(string? TypeExpression, int? Style = null, string? Collation = null);
