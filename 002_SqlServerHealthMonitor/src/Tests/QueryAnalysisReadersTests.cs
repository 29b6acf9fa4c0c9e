/*
 * Runs the query-analysis readers directly against a StandIn server, each result feeding the next.
 * The actual-plan run supplies the plan XML. From that XML come the Status predicate, its value
 * and the statistics the optimizer used, and together they drive the histogram read. The index
 * list of Customers is read on its own.
 */
using QueryAnalysis.Core.Models;
using QueryAnalysis.Core.Services;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>
/// The library's live readers against the stand-in in this process, on SalesDb: the actual plan run of the
/// query in data/showplan.xml, then the histogram of its Status predicate and the indexes of Customers.
/// </summary>
public class QueryAnalysisReadersTests
{
    [Fact]
    public async Task Actual_plan_run_histogram_and_existing_indexes_are_read_from_the_server()
    {
        using var standIn = new StandIn();
        const string query = "SELECT o.OrderId, o.OrderDate, o.Total, c.Name FROM dbo.Orders AS o JOIN dbo.Customers AS c ON c.CustomerId = o.CustomerId WHERE o.Status = N'Pending' AND c.Region = N'West'";

        // The plan runner gets the database through its connection string, while the histogram and
        // index readers below take it as a separate argument.
        var run = await ActualPlanRunner.RunAsync(standIn.ConnectionString + ";Database=SalesDb", query);

        Assert.Equal((3L, null), (run.RowsReturned, run.ErrorMessage));
        Assert.Contains(run.TableIo, t => t.TableName == "Orders" && t.LogicalReads == 412331);

        // Recursive local function that yields an operator followed by all its descendants, so
        // predicates anywhere in the tree are searched.
        IEnumerable<PlanOperator> All(PlanOperator op) => op.Children.SelectMany(All).Prepend(op);
        var status = PlanXmlReader.ReadOperatorTree(run.PlanXml!).SelectMany(All).SelectMany(op => op.PredicateValues).First(p => p.Column == "Status");
        // The predicate and the plan's parameter list together resolve the value to look up;
        // passing the statistics the statement used lets the reader report whether the optimizer
        // relied on this histogram.
        var (value, _) = HistogramLookup.ValueFor(status, PlanXmlReader.ReadParameters(run.PlanXml!));
        var used = PlanXmlReader.ReadStatements(run.PlanXml!).Single().StatisticsUsed.Select(s => s.Statistics).ToList();

        var histogram = await StatisticsHistogramReader.ReadAsync(standIn.ConnectionString, "SalesDb", status, value!, null, used);

        Assert.Equal(("Pending", HistogramValuePosition.OnStep, "Pending", 21400.0, true),
            (value, histogram.Position, histogram.Step?.RangeHighKey, histogram.HistogramRows, histogram.UsedByOptimizer));

        var (indexes, error) = await ExistingIndexReader.ReadAsync(standIn.ConnectionString, "SalesDb", "dbo", "Customers");

        Assert.Null(error);
        Assert.Equal(["PK_Customers", "UX_Customers_Email", "IX_Customers_LegacyCode", "IX_Customers_Region"], indexes.Select(i => i.IndexName));
    }
}
