/*
 * Drives the query-analysis page end to end through the running app's HTTP handlers, against one
 * monitored server that points at the StandIn of the shared StandInApp fixture. Each test first
 * makes sure that server row exists in the app's store. It then posts forms or JSON with an admin
 * client and checks the rendered HTML, the JSON replies or the redirects. The handlers covered are
 * ad-hoc analysis, analysis of a plan-cache row, the merge advisor and the JSON export.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>
/// Deep query analysis through the app as it runs, against the stand-in in this process: it answers
/// a batch under SHOWPLAN_XML with data/showplan.xml and the plan cache from sys.dm_exec_query_stats.
/// </summary>
public class QueryAnalysisTests : IClassFixture<StandInApp>
{
    private const string Page = "/performance/query-analysis";
    private const string Query = "SELECT o.OrderId, o.OrderDate, o.Total, c.Name FROM dbo.Orders AS o JOIN dbo.Customers AS c ON c.CustomerId = o.CustomerId WHERE o.Status = N'Pending' AND c.Region = N'West'";

    private readonly StandInApp _app;

    public QueryAnalysisTests(StandInApp app) => _app = app;

    /// <summary>
    /// Looks the server up by name and adds it only when absent; the fixture is shared by every
    /// test of the class, so the first test creates the row and the others reuse it, each getting
    /// an admin client with the id.
    /// </summary>
    private async Task<(HttpClient Client, string Id)> ServerAsync()
    {
        using var scope = _app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
        var server = db.SqlServerInstances.FirstOrDefault(s => s.Name == "standin");
        if (server == null)
        {
            server = new SqlServerInstance { Name = "standin", ConnectionString = _app.StandIn.ConnectionString };
            db.SqlServerInstances.Add(server);
            await db.SaveChangesAsync();
        }
        return (await _app.AdminClientAsync(), server.Id);
    }

    [Fact]
    public async Task Analyze_shows_the_estimated_plan_its_findings_and_missing_index()
    {
        var (client, id) = await ServerAsync();

        // The query is padded with leading spaces and a trailing newline, and the analysis is
        // still expected to complete.
        var response = await AppFactory.PostFormAsync(client, Page + "?handler=Analyze",
            new() { ["SelectedServerId"] = id, ["InputQueryText"] = "  " + Query + "\n" }, Page);

        // Decoded so that umlauts, quotes and the percentage text compare as plain characters
        // rather than HTML entities.
        var html = WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Query analysis completed successfully.", html);
        Assert.Contains("Geschätzter Plan (SHOWPLAN_XML, nicht ausgeführt)", html);
        // Each operator name is matched between the closing icon tag and the small tag of its
        // node, which ties the match to a plan-tree node rather than any other mention of the
        // name.
        foreach (var op in new[] { "Hash Match", "Nested Loops", "Index Seek", "Key Lookup", "Clustered Index Scan" })
            Assert.Contains($"</i>{op} <small", html);
        // The missing-index suggestion is rendered as a complete statement with database, schema,
        // table and columns bracket-quoted, key column first and the rest as included columns.
        Assert.Contains("<pre class=\"bg-light p-2 small mb-1\">CREATE NONCLUSTERED INDEX [IX_Orders_Status] ON [SalesDb].[dbo].[Orders] ([Status]) INCLUDE ([CustomerId], [OrderDate], [Total]);</pre>", html);
        Assert.Contains("data-key=\"PlanDominantScan\"", html);
        // The share is written with a decimal comma, as the page renders it.
        Assert.Contains("Clustered Index Scan trägt 72,8 % der Anweisung", html);
        Assert.Contains("data-key=\"PlanMissingIndex\"", html);
        // The hash the plan names finds the plan cache's figures of the query shape.
        Assert.Contains("<code>0x5A1E5D0B2C7F4E91</code>", html);
        Assert.Contains("id=\"qa-statistics\"", html);
        // The query shape is read from the text alone.
        Assert.Contains("<td><code>OrderDate</code></td>", html);

        // A statement that is no SELECT has no shape, and the card says so.
        response = await AppFactory.PostFormAsync(client, Page + "?handler=Analyze",
            new() { ["SelectedServerId"] = id, ["InputQueryText"] = "UPDATE dbo.Orders SET Total = 0 WHERE OrderId = 1" }, Page);
        Assert.Contains("<p class=\"text-muted mb-0\">No SELECT statement found.</p>", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Analyze_from_table_reads_the_cached_plan_of_the_hash_and_sends_a_missing_text_back_to_queries()
    {
        var (client, id) = await ServerAsync();
        // The server id travels in the query string, while the query text and hash go in the form
        // body.
        var url = $"{Page}?handler=AnalyzeFromTable&SelectedServerId={id}";

        var response = await AppFactory.PostFormAsync(client, url,
            new() { ["queryText"] = "SELECT TOP (50) o.OrderId FROM dbo.Orders AS o WHERE o.CustomerId = @customerId", ["queryHash"] = "0x33167466E4CB9935" }, Page);

        var html = WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
        Assert.Contains("Plan aus dem Plancache", html);
        // The parameter row shows name, type and, in parentheses, the value read from the cached
        // plan of the given hash.
        Assert.Contains("<td><code>@customerId</code></td><td>int</td><td>(4711)</td>", html);
        Assert.Contains("data-key=\"PlanParameterSniffing\"", html);

        // With neither text nor hash there is nothing to analyse, so the handler redirects to the
        // queries list instead of rendering.
        var missing = await AppFactory.PostFormAsync(client, url, new() { ["queryText"] = "", ["queryHash"] = "" }, Page);
        Assert.Equal(HttpStatusCode.Redirect, missing.StatusCode);
        Assert.Equal("/performance/queries", missing.Headers.Location!.OriginalString);
    }

    /// <summary>
    /// One case per row: a complete request, one without a server id and one without a database
    /// name; the last two expect a JSON error, not a failing status code.
    /// </summary>
    [Theory]
    [InlineData(true, "SalesDb", null)]
    [InlineData(false, "SalesDb", "Missing server id.")]
    [InlineData(true, "", "Database name not available for this recommendation — cannot inspect existing indexes.")]
    public async Task Merge_advisor_weighs_a_suggestion_against_the_tables_indexes(bool withServer, string database, string? error)
    {
        var (client, id) = await ServerAsync();
        using var request = new HttpRequestMessage(HttpMethod.Post, Page + "?handler=MergeAdvisor")
        {
            Content = new StringContent(JsonSerializer.Serialize(new
            {
                serverId = withServer ? id : "", databaseName = database, schemaName = "dbo", tableName = "Orders",
                equalityColumns = "[Status]", inequalityColumns = "", includedColumns = "[Total]"
            }), Encoding.UTF8, "application/json")
        };
        // The JSON handler needs the antiforgery token as a header, taken from a GET of the page.
        request.Headers.Add("X-CSRF-TOKEN", await AppFactory.TokenAsync(client, Page));

        var response = await client.SendAsync(request);

        // Errors come back with status 200 too, so this check holds for every row.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        if (error != null)
        {
            Assert.Equal(error, json.GetProperty("error").GetString());
            return;
        }
        // A new index is advised although Orders already has IX_Orders_CustomerId, which the reply
        // lists among the existing indexes.
        Assert.Equal("CreateNew", json.GetProperty("overallAction").GetString());
        Assert.Contains("IX_Orders_CustomerId", json.GetProperty("existingIndexes").EnumerateArray().Select(i => i.GetProperty("indexName").GetString()));
        Assert.Equal(JsonValueKind.Array, json.GetProperty("mergeOptions").ValueKind);
    }

    [Fact]
    public async Task Export_analyses_the_linked_query_into_a_json_file_and_without_one_goes_back_to_the_page()
    {
        var (client, id) = await ServerAsync();

        // The query text goes escaped into the query string, so a plain GET triggers the export.
        var response = await client.GetAsync($"{Page}?handler=ExportAnalysis&SelectedServerId={id}&QueryText={Uri.EscapeDataString(Query)}");

        Assert.Equal("application/json", response.Content.Headers.ContentType!.MediaType);
        var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(Query, json.GetProperty("queryText").GetString());
        // The export lists the finding keys in the order the analysis produced them.
        Assert.Equal(["PlanDominantScan", "PlanMissingIndex"], json.GetProperty("optimizationSuggestions").EnumerateArray().Select(s => s.GetProperty("key").GetString()));
        // Without a server and query text the export has nothing to analyse and redirects back to
        // the page.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync($"{Page}?handler=ExportAnalysis")).StatusCode);
    }
}
