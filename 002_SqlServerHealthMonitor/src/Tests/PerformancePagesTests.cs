/*
 * Integration tests that request the performance pages (active queries, waits, queries) over HTTP
 * from the running app and check the JSON, HTML or CSV they return. The monitoring service is
 * swapped for a fake, registered once as a singleton and handed out as the scoped interface, so
 * the pages and the tests share one instance and the tests can read back the arguments a page
 * passed through LastCall. Each test first makes sure a server row exists for its connection
 * string, then gets an admin client and calls a page handler. The fake answers only "Server=perf"
 * and throws for any other server, which the failure tests rely on.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using QueryAnalysis.Core.Models;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>The live performance pages (active queries, waits, queries) through the app as it runs.</summary>
public class PerformancePagesTests : IClassFixture<PerformancePagesTests.App>
{
    /// <summary>The app with the live reads answered by one shared <see cref="FakeMonitoring"/>.</summary>
    public sealed class App() : AppFactory(services => services
        .AddSingleton<FakeMonitoring>()
        .AddScoped<ISqlServerMonitoringService>(sp => sp.GetRequiredService<FakeMonitoring>()));

    /// <summary>Answers "Server=perf" with fixed readings, throws for every other server, and keeps the last arguments.</summary>
    public sealed class FakeMonitoring : ISqlServerMonitoringService
    {
        /// <summary>
        /// Holds the arguments of the latest wait, active-query or parameter call, boxed in call
        /// order. It starts empty, and health-metric calls leave it unchanged. Because the fake is
        /// shared across the class, a test must read it right after its own request.
        /// </summary>
        public object[] LastCall { get; private set; } = [];

        /// <summary>
        /// Gates every reading on the exact string "Server=perf", so a different casing also fails.
        /// The exception message is what the error tests expect to find in the page's JSON.
        /// </summary>
        private static T Perf<T>(string connectionString, T value) =>
            connectionString == "Server=perf" ? value : throw new InvalidOperationException("server does not answer");

        /// <summary>
        /// Signal time defaults to zero, so only CXPACKET, PAGEIOLATCH_SH and WRITELOG add to the
        /// signal-wait ratio.
        /// </summary>
        private static WaitStatistic Wait(string type, double ms, long tasks, double signalMs = 0) =>
            new() { WaitType = type, WaitTimeMs = ms, WaitingTasksCount = tasks, SignalWaitTimeMs = signalMs };

        /// <summary>
        /// The maximum duration is always twice the average. For example, query a with 500 ms gets
        /// 1000 ms, which the CSV export expects in its fourth column.
        /// </summary>
        private static QueryPerformanceInfo Query(string text, double avgMs, double cpuMs, long executions) =>
            new() { QueryText = text, AvgDurationMs = avgMs, MaxDurationMs = avgMs * 2, AvgCpuTimeMs = cpuMs, ExecutionCount = executions };

        public Task<DatabaseHealthMetrics> GetHealthMetricsAsync(string connectionString, bool includeSlowQueries = true, bool includeFragmentation = false) =>
            Task.FromResult(Perf(connectionString, new DatabaseHealthMetrics
            {
                WaitStats =
                {
                    Wait("CXPACKET", 4000, 40, 400), Wait("LCK_M_X", 3000, 3), Wait("PAGEIOLATCH_SH", 2000, 100, 100),
                    Wait("SLEEP_TASK", 90000, 5), Wait("WRITELOG", 1000, 10, 500), Wait("CXCONSUMER", 50, 1),
                },
                SlowQueries =
                {
                    Query("SELECT a FROM T /*a*/", 500, 100, 10),
                    Query("UPDATE T SET x = \"y\"\r\nWHERE 1 = 1 /*b*/", 300, 600, 50),
                    Query("SELECT c FROM T /*c*/", 200, 20, 1000),
                    Query("EXEC dbo.p /*d*/", 50, 10, 5),
                    Query("  select e from t /*e*/", 150, 30, 2),
                },
            }));

        public Task<List<WaitStatistic>> GetWaitStatsDeltaAsync(string connectionString, int sampleSeconds, bool excludeIdleWaits)
        {
            // Records the sample length and the idle flag. The same two waits come back whatever
            // they are.
            LastCall = [sampleSeconds, excludeIdleWaits];
            return Task.FromResult(Perf(connectionString, new List<WaitStatistic> { Wait("LCK_M_S", 600, 2), Wait("ASYNC_NETWORK_IO", 400, 4) }));
        }

        public Task<List<WaitingTaskInfo>> GetCurrentlyWaitingTasksAsync(string connectionString, bool excludeIdleWaits)
        {
            // Only the idle flag is recorded. All three tasks are returned regardless, so any row
            // that disappears was removed by the page.
            LastCall = [excludeIdleWaits];
            // The first task's text holds a newline and 600 dashes, so the page must both flatten
            // it to one line and shorten it. The third task has no text at all.
            return Task.FromResult(Perf(connectionString, new List<WaitingTaskInfo>
            {
                new() { SessionId = 60, BlockingSessionId = 55, WaitType = "LCK_M_U", WaitDurationMs = 7000, QueryText = "UPDATE T\nSET x = 1 " + new string('-', 600) },
                new() { SessionId = 61, WaitType = "PAGEIOLATCH_EX", WaitDurationMs = 20, QueryText = "SELECT 1" },
                new() { SessionId = 62, WaitType = "ASYNC_NETWORK_IO", WaitDurationMs = 90 },
            }));
        }

        public Task<List<ActiveQueryInfo>> GetActiveExpensiveQueriesAsync(string connectionString, long minElapsedMs, long minCpuMs, bool includeSystemSessions)
        {
            // The thresholds are boxed as long, so the test must compare against 500L and 10L. A
            // boxed int 500 would not equal them.
            LastCall = [minElapsedMs, minCpuMs, includeSystemSessions];
            // Session 63 is blocked by session 58, the second row. The second row sets no blocker,
            // and the test expects that field to reach the JSON as null.
            return Task.FromResult(Perf(connectionString, new List<ActiveQueryInfo>
            {
                new() { SessionId = 63, BlockingSessionId = 58, ElapsedMs = 540233, WaitType = "LCK_M_S", StatementText = "SELECT 1", QueryHash = "0x33", OpenTransactionCount = 1 },
                new() { SessionId = 58, ElapsedMs = 841233, LastWaitType = "WRITELOG", StatementText = "UPDATE T SET x = 1", GrantedMemoryKb = 1024, PercentComplete = 37.5 },
            }));
        }

        public Task<SqlServerMonitoringService.QueryParameterExtractionResult> GetQueryParameterValuesAsync(string connectionString, string queryHash)
        {
            // Records only the hash. The result carries one parameter with a compiled value and
            // one without, plus a reason, so both DECLARE forms show up.
            LastCall = [queryHash];
            var result = new SqlServerMonitoringService.QueryParameterExtractionResult { Reason = "Some parameter values could not be resolved." };
            result.Parameters["@id"] = new PlanParameter { Name = "@id", DataType = "int", CompiledValue = "(42)" };
            result.Parameters["@name"] = new PlanParameter { Name = "@name", DataType = "nvarchar(50)" };
            return Task.FromResult(Perf(connectionString, result));
        }

        /// <summary>
        /// These two members throw, so an unexpected call surfaces as an exception rather than as
        /// made-up data.
        /// </summary>
        public Task<List<DatabaseSize>> GetDatabaseSizesAsync(string connectionString) => throw new NotSupportedException();
        public Task<List<AlertInfo>> GetAlertsAsync(DatabaseHealthMetrics metrics) => throw new NotSupportedException();
    }

    private readonly App _app;
    private readonly FakeMonitoring _fake;

    public PerformancePagesTests(App app)
    {
        _app = app;
        // Resolved from the root provider. As a singleton, it is the same instance the scoped
        // interface registration passes to the pages.
        _fake = app.Services.GetRequiredService<FakeMonitoring>();
    }

    /// <summary>
    /// Finds or creates the server row by connection string, so tests sharing the fixture reuse one
    /// row per string. The match runs in memory through AsEnumerable, using C# ordinal equality.
    /// The new row's Id is read after SaveChangesAsync, and the scope is disposed on return.
    /// </summary>
    private async Task<string> ServerAsync(string connectionString)
    {
        using var scope = _app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
        var existing = db.SqlServerInstances.AsEnumerable().FirstOrDefault(s => s.ConnectionString == connectionString);
        if (existing != null) return existing.Id;
        var server = new SqlServerInstance { Name = connectionString, ConnectionString = connectionString, Status = ServerStatus.Online };
        db.SqlServerInstances.Add(server);
        await db.SaveChangesAsync();
        return server.Id;
    }

    /// <summary>
    /// GetStringAsync throws on a non-success status. The failure tests therefore depend on errors
    /// coming back as a successful response with a JSON body.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(HttpClient client, string url) =>
        JsonDocument.Parse(await client.GetStringAsync(url)).RootElement;

    /// <summary>
    /// Reads one string property from each array element. A missing property throws, which fails
    /// the test.
    /// </summary>
    private static string[] Strings(JsonElement array, string name) =>
        array.EnumerateArray().Select(e => e.GetProperty(name).GetString()!).ToArray();

    [Fact]
    public async Task Active_queries_json_carries_what_the_view_reads()
    {
        var id = await ServerAsync("Server=perf");
        var client = await _app.AdminClientAsync();

        var json = await JsonAsync(client, $"/performance/active-queries?handler=Active&SelectedServerId={id}&MinElapsedMs=500&MinCpuMs=10&IncludeSystemSessions=true");

        Assert.True(json.GetProperty("success").GetBoolean());
        Assert.Equal(2, json.GetProperty("count").GetInt32());
        Assert.True(json.GetProperty("sampledAt").GetDateTimeOffset() > DateTimeOffset.UtcNow.AddMinutes(-1));
        // Shows the page's query-string values reached the service in order and with their types.
        Assert.Equal(new object[] { 500L, 10L, true }, _fake.LastCall);
        var blocked = json.GetProperty("queries")[0];
        Assert.Equal((63, 58, "LCK_M_S", "SELECT 1", "0x33", 1),
            (blocked.GetProperty("sessionId").GetInt32(), blocked.GetProperty("blockingSessionId").GetInt32(), blocked.GetProperty("waitType").GetString(),
             blocked.GetProperty("statementText").GetString(), blocked.GetProperty("queryHash").GetString(), blocked.GetProperty("openTransactionCount").GetInt32()));
        var running = json.GetProperty("queries")[1];
        // A query with no blocker must give JSON null, not zero.
        Assert.Equal(JsonValueKind.Null, running.GetProperty("blockingSessionId").ValueKind);
        Assert.Equal(("WRITELOG", 1024, 37.5), (running.GetProperty("lastWaitType").GetString(), running.GetProperty("grantedMemoryKb").GetInt32(), running.GetProperty("percentComplete").GetDouble()));
    }

    [Fact]
    public async Task Active_queries_report_failures_as_json_with_an_error()
    {
        var broken = await ServerAsync("Server=broken");
        var client = await _app.AdminClientAsync();

        // Covers three failure paths: no id, an id matching no row, and a known server whose fake
        // throws. The last one expects the exception message word for word.
        foreach (var (query, error) in new[]
        {
            ("SelectedServerId=", "No server selected"),
            ("SelectedServerId=unknown", "Server not found"),
            ($"SelectedServerId={broken}", "server does not answer"),
        })
        {
            var json = await JsonAsync(client, "/performance/active-queries?handler=Active&" + query);
            Assert.False(json.GetProperty("success").GetBoolean());
            Assert.Equal(error, json.GetProperty("error").GetString());
        }
    }

    [Fact]
    public async Task Cumulative_waits_leave_out_idle_and_suppressed_waits_and_total_what_is_left()
    {
        var id = await ServerAsync("Server=perf");
        var client = await _app.AdminClientAsync();

        // The parameters are in lower case here and PascalCase elsewhere, and the suppress value
        // writelog still removes WRITELOG.
        var json = await JsonAsync(client, $"/performance/waits?handler=WaitsCumulative&selectedServerId={id}&excludeIdleWaits=true&suppress=writelog");

        // SLEEP_TASK is idle, WRITELOG suppressed (in any case), CXCONSUMER under the 100 ms minimum.
        Assert.Equal("cumulative", json.GetProperty("mode").GetString());
        // Of the six waits, three remain: 4000 + 3000 + 2000 = 9000 ms. The signal time left is
        // 400 from CXPACKET plus 100 from PAGEIOLATCH_SH, which is 500.
        Assert.Equal((3, "CXPACKET", 9000.0), (json.GetProperty("totalWaitTypes").GetInt32(), json.GetProperty("topWait").GetString(), json.GetProperty("totalWaitTimeMs").GetDouble()));
        Assert.Equal(500.0 / 9000 * 100, json.GetProperty("signalWaitRatio").GetDouble(), 6);
        var items = json.GetProperty("items");
        Assert.Equal(["CXPACKET", "LCK_M_X", "PAGEIOLATCH_SH"], Strings(items, "waitType"));
        Assert.Equal([4000.0 / 9000 * 100, 3000.0 / 9000 * 100, 2000.0 / 9000 * 100], items.EnumerateArray().Select(i => i.GetProperty("percentageOfTotal").GetDouble()));
        // The average is wait time divided by tasks: 4000/40 = 100, 3000/3 = 1000, 2000/100 = 20.
        Assert.Equal([100.0, 1000.0, 20.0], items.EnumerateArray().Select(i => i.GetProperty("avgWaitMs").GetDouble()));
        Assert.Equal(["Parallelism", "Locking", "I/O"], Strings(items, "category"));
        Assert.Equal(["Critical", "Critical", "Low"], Strings(items, "severity"));
        var categories = json.GetProperty("categories");
        Assert.Equal(["Parallelism", "Locking", "I/O"], Strings(categories, "category"));
        Assert.Equal([4000.0, 3000.0, 2000.0], categories.EnumerateArray().Select(c => c.GetProperty("waitTimeMs").GetDouble()));

        // With idle waits kept, TopCount and SortBy cut and order the rows only; the totals cover every row.
        json = await JsonAsync(client, $"/performance/waits?handler=WaitsCumulative&selectedServerId={id}&excludeIdleWaits=false&TopCount=2&SortBy=WaitCount");
        // Sorting by task count gives PAGEIOLATCH_SH (100) and then CXPACKET (40), and TopCount
        // stops there. The totals still cover five waits, everything but CXCONSUMER:
        // 4000+3000+2000+90000+1000 = 100000 ms, with SLEEP_TASK on top.
        Assert.Equal(["PAGEIOLATCH_SH", "CXPACKET"], Strings(json.GetProperty("items"), "waitType"));
        Assert.Equal((5, "SLEEP_TASK", 100000.0), (json.GetProperty("totalWaitTypes").GetInt32(), json.GetProperty("topWait").GetString(), json.GetProperty("totalWaitTimeMs").GetDouble()));
    }

    [Fact]
    public async Task Delta_waits_pass_the_sample_to_the_service_and_apply_the_suppress_list()
    {
        var id = await ServerAsync("Server=perf");
        var client = await _app.AdminClientAsync();

        var json = await JsonAsync(client, $"/performance/waits?handler=WaitsDelta&selectedServerId={id}&sampleSeconds=5&excludeIdleWaits=false&suppress=ASYNC_NETWORK_IO");

        // The sample length is a boxed int here, unlike the long thresholds of the active-query
        // call.
        Assert.Equal(new object[] { 5, false }, _fake.LastCall);
        Assert.Equal(("delta", 5), (json.GetProperty("mode").GetString(), json.GetProperty("sampleSeconds").GetInt32()));
        var only = Assert.Single(json.GetProperty("items").EnumerateArray());
        // Once ASYNC_NETWORK_IO is suppressed, LCK_M_S is the only wait left, so it makes up 100
        // percent, and 600 ms over 2 tasks gives 300.
        Assert.Equal(("LCK_M_S", 100.0, 300.0), (only.GetProperty("waitType").GetString(), only.GetProperty("percentageOfTotal").GetDouble(), only.GetProperty("avgWaitMs").GetDouble()));
    }

    [Fact]
    public async Task Waiting_tasks_carry_a_short_one_line_query_and_the_wait_category()
    {
        var id = await ServerAsync("Server=perf");
        var client = await _app.AdminClientAsync();

        var json = await JsonAsync(client, $"/performance/waits?handler=WaitingTasks&selectedServerId={id}&excludeIdleWaits=true&suppress=async_network_io");

        // The suppress value is lower case, yet it removes ASYNC_NETWORK_IO from the tasks.
        Assert.Equal(new object[] { true }, _fake.LastCall);
        var items = json.GetProperty("items");
        Assert.Equal(["LCK_M_U", "PAGEIOLATCH_EX"], Strings(items, "waitType"));
        Assert.Equal(["Locking", "I/O"], Strings(items, "waitCategory"));
        Assert.Equal(55, items[0].GetProperty("blockingSessionId").GetInt32());
        var text = items[0].GetProperty("queryText").GetString()!;
        // The text is 500 characters plus the one-character ellipsis. The newline became a space,
        // as the expected start shows.
        Assert.Equal(501, text.Length);
        Assert.StartsWith("UPDATE T SET x = 1 ", text);
        Assert.EndsWith("…", text);
    }

    [Fact]
    public async Task Waits_handlers_report_failures_in_the_body()
    {
        var broken = await ServerAsync("Server=broken");
        var client = await _app.AdminClientAsync();

        // With an empty id, the waits handlers report "Server not found", while the active-query
        // handler reports "No server selected".
        foreach (var (url, error) in new[]
        {
            ("handler=WaitsCumulative&selectedServerId=unknown", "Server not found"),
            ($"handler=WaitsDelta&selectedServerId={broken}&sampleSeconds=2", "server does not answer"),
            ("handler=WaitingTasks&selectedServerId=", "Server not found"),
        })
            Assert.Equal(error, (await JsonAsync(client, "/performance/waits?" + url)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Waits_export_writes_the_non_idle_waits_as_csv()
    {
        var id = await ServerAsync("Server=perf");
        var client = await _app.AdminClientAsync();

        var response = await AppFactory.PostFormAsync(client, "/performance/waits?handler=ExportWaitStats",
            new() { ["SelectedServerId"] = id, ["excludeIdleWaits"] = "true" }, formPage: $"/performance/waits?SelectedServerId={id}");

        Assert.Equal("text/csv", response.Content.Headers.ContentType?.MediaType);
        var lines = (await response.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // The file has a header and four rows: CXPACKET, LCK_M_X, PAGEIOLATCH_SH and WRITELOG.
        // SLEEP_TASK is dropped as idle and CXCONSUMER for being under the minimum.
        Assert.Equal(5, lines.Length);
        // With nothing suppressed, the total is 4000+3000+2000+1000 = 10000 ms, so CXPACKET's
        // share is 40.0% and its average is 4000/40 = 100.00.
        Assert.StartsWith("CXPACKET,Parallelism,4000.00,40,100.00,40.0%,Critical,", lines[1]);
    }

    /// <summary>
    /// Returns the one-letter tag of each listed query in page order. It reads the title of the
    /// full-text code element, and the lazy match stops at the first tag.
    /// </summary>
    private static string[] ListedQueries(string html) =>
        Regex.Matches(html, "<code class=\"query-text query-text-full d-block\"\\s+title=\"[^\"]*?/\\*(\\w)\\*/").Select(m => m.Groups[1].Value).ToArray();

    [Fact]
    public async Task Queries_page_lists_filters_sorts_and_pages_slow_queries()
    {
        var id = await ServerAsync("Server=perf");
        var client = await _app.AdminClientAsync();

        // By default: average duration of at least 100 ms, slowest first.
        var html = await client.GetStringAsync($"/performance/queries?SelectedServerId={id}");
        // Query d (50 ms) falls under the default floor. The rest are ordered by average: a 500, b
        // 300, c 200, e 150.
        Assert.Equal(["a", "b", "c", "e"], ListedQueries(html));
        Assert.Contains("of 4 queries", html);

        // SELECTs (the indented lower-case one too) containing "from t", by executions, two a page;
        // page 9 is past the end and shows the last page.
        html = await client.GetStringAsync($"/performance/queries?SelectedServerId={id}&QueryTypeFilter=select&QueryFilter=FROM%20t&SortBy=ExecutionCount&PageSize=2&CurrentPage=9");
        // The SELECT filter keeps a, c and e, and "FROM t" matches all three regardless of case.
        // By executions, highest first, the order is c 1000, a 10, e 2, so the second and last
        // page of two holds only e.
        Assert.Equal(["e"], ListedQueries(html));
        Assert.Matches(@"Showing 3 to 3\s+of 3 queries", html);
        Assert.Matches(@"Page 2 of 2", html);
    }

    [Fact]
    public async Task Queries_page_writes_a_decimal_filter_with_a_point_under_German()
    {
        var id = await ServerAsync("Server=perf");
        var client = await _app.AdminClientAsync(); // no culture cookie: German, the default

        var html = await client.GetStringAsync($"/performance/queries?SelectedServerId={id}&MinDuration=39.5");

        // German formatting would write 39,5. The test requires the point in both the input value
        // and the sort link.
        Assert.Contains("name=\"MinDuration\" value=\"39.5\"", html);
        Assert.Matches("href=\"[^\"]*sortBy=Duration[^\"]*minDuration=39.5[&\"]", html);
    }

    [Fact]
    public async Task Queries_export_writes_the_filtered_queries_as_csv()
    {
        var id = await ServerAsync("Server=perf");
        var client = await _app.AdminClientAsync();

        var response = await AppFactory.PostFormAsync(client, "/performance/queries?handler=ExportData",
            new() { ["SelectedServerId"] = id, ["MinDuration"] = "250" }, formPage: $"/performance/queries?SelectedServerId={id}");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("text/csv", response.Content.Headers.ContentType?.MediaType);
        // The byte-order mark is stripped first. The text is then split on CRLF and again on LF,
        // so the count holds whichever line ending the writer uses.
        var lines = (await response.Content.ReadAsStringAsync()).TrimStart('\uFEFF').Split("\r\n", StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(l => l.Split('\n', StringSplitOptions.RemoveEmptyEntries)).ToArray();
        // A 250 ms floor keeps a (500) and b (300), which with the header makes three lines.
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("Query Text,Query Type,Avg Duration (ms)", lines[0]);
        Assert.StartsWith("\"SELECT a FROM T /*a*/\",SELECT,500.00,1000.00,10,", lines[1]);
        // Query b's quotes are doubled as CSV needs, and its CRLF has become a single space.
        Assert.StartsWith("\"UPDATE T SET x = \"\"y\"\" WHERE 1 = 1 /*b*/\",UPDATE,300.00,", lines[2]);
    }

    [Fact]
    public async Task Parameter_values_come_back_as_a_declare_block_with_the_reason()
    {
        var id = await ServerAsync("Server=perf");
        var client = await _app.AdminClientAsync();

        var json = await JsonAsync(client, $"/performance/queries?handler=ParameterValues&queryHash=0xAB&SelectedServerId={id}");

        Assert.True(json.GetProperty("success").GetBoolean());
        Assert.Equal(new object[] { "0xAB" }, _fake.LastCall);
        var declare = json.GetProperty("declareBlock").GetString()!;
        Assert.Contains("DECLARE @id int = (42);", declare);
        // A parameter with no compiled value is still declared, with a trailing note instead of an
        // initialiser.
        Assert.Contains("DECLARE @name nvarchar(50);  -- no compile-time value", declare);
        Assert.Equal("Some parameter values could not be resolved.", json.GetProperty("reason").GetString());
        Assert.Equal([true, false], json.GetProperty("parameters").EnumerateArray().Select(p => p.GetProperty("hasValue").GetBoolean()));

        var none = await JsonAsync(client, "/performance/queries?handler=ParameterValues&queryHash=0xAB&SelectedServerId=");
        // This handler reports its failure under "message", not "error".
        Assert.Equal((false, "No server selected"), (none.GetProperty("success").GetBoolean(), none.GetProperty("message").GetString()));
    }
}
