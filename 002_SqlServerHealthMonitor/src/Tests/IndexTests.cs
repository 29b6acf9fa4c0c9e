/*
 * Integration tests that drive the index-health, missing-index, performance and indexes pages over
 * HTTP as a signed-in admin. The index services read the StandIn that StandInOver fills from
 * Files, while FakeMetrics replaces the live health reading. All tests share one App fixture. The
 * first call to ScannedServerAsync registers the "standin" server row and runs one scan of each
 * type through the ScanNow handler; later tests reuse those stored runs, so they only read results
 * and do not depend on test order. Counts, names and sizes asserted below follow from the rows in
 * Files.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>
/// The index pages and scans through the app as it runs, with the real index services reading a
/// monitored-server stand-in that answers from data files typed as a real server types its answers.
/// </summary>
public class IndexTests : IClassFixture<IndexTests.App>
{
    /// <summary>
    /// Shared header of both partition stats files: name:type cells joined by '|'. Every data row
    /// of shop and broken must keep this column order and count, since cells are matched to it by
    /// position.
    /// </summary>
    private const string PartitionStatsHeader = "SchemaName:nvarchar(128)|TableName:nvarchar(128)|IndexName:nvarchar(128)|IndexType:nvarchar(60)|IsUnique:bit|IsPrimaryKey:bit|IsDisabled:bit|FragmentationPercent:float|PageCount:bigint|RowCount:bigint|IndexSizeMB:decimal(33,12)|UserSeeks:bigint|UserScans:bigint|UserLookups:bigint|UserUpdates:bigint|LastUserSeek:datetime|LastUserScan:datetime";

    /// <summary>
    /// Two user databases: Shop with two fragmented indexes, two indexes on Orders and two
    /// missing-index suggestions, and Broken, whose fragmentation answer cannot be read.
    /// </summary>
    private static readonly Dictionary<string, string[]> Files = new()
    {
        ["sys.databases"] = ["name:nvarchar(128)", "Shop", "Broken"],
        ["serverproperty"] =
        [
            "property|type|value", "total_indexes|bigint|4", "disabled_indexes|bigint|0", "unused_indexes|bigint|1",
            "object_resolved|int|1", "bytes_per_row|int|12", "matched_columns|int|2", "row_count|bigint|1000", "table_reserved_bytes|bigint|8192",
        ],
        ["sys.dm_os_sys_info"] = ["sqlserver_start_time:datetime", "now-30d"],
        ["shop.sys.dm_db_partition_stats"] =
        [
            PartitionStatsHeader,
            "dbo|Orders|IX_Orders_Date|NONCLUSTERED|0|0|0|45.0|200000|5000000|1562.5|10|5|0|900|now-1h|NULL",
            "dbo|Orders|IX_Orders_Customer|NONCLUSTERED|0|0|0|20.0|5000|5000000|39.0625|100|0|0|900|now-1h|NULL",
        ],
        ["broken.sys.dm_db_partition_stats"] = [PartitionStatsHeader, "dbo|NULL|IX_X|NONCLUSTERED|0|0|0|50.0|9000|10|70.3125|0|0|0|0|NULL|NULL"],
        ["shop.sys.indexes"] =
        [
            "name:nvarchar(128)|index_name:nvarchar(128)|type_desc:nvarchar(60)|is_unique:bit|is_primary_key:bit|is_disabled:bit|SchemaName:nvarchar(128)|TableName:nvarchar(128)|PageCount:bigint|RowCount:bigint|IndexSizeMB:decimal(33,12)|key_columns:nvarchar(max)|include_columns:nvarchar(max)|user_reads:bigint|user_writes:bigint",
            "PK_Orders|PK_Orders|CLUSTERED|1|1|0|dbo|Orders|60000|5000000|468.75|[OrderId]||9000|900",
            "IX_Orders_Customer|IX_Orders_Customer|NONCLUSTERED|0|0|0|dbo|Orders|5000|5000000|39.0625|[CustomerId]|[OrderDate]|100|900",
        ],
        ["shop.sys.dm_db_missing_index_groups"] =
        [
            "SchemaName:nvarchar(128)|TableName:nvarchar(128)|equality_columns:nvarchar(4000)|inequality_columns:nvarchar(4000)|included_columns:nvarchar(4000)|user_seeks:bigint|user_scans:bigint|avg_total_user_cost:float|avg_user_impact:float|last_user_seek:datetime|last_user_scan:datetime|unique_compiles:bigint",
            "dbo|Orders|[Status]|NULL|[Total]|1000|0|50.0|90.0|now-1h|NULL|12",
            "dbo|Orders|[Region]|NULL|NULL|10|0|2.0|20.0|now-2h|NULL|1",
        ],
    };

    /// <summary>A stand-in over a folder of its own with the given files: object name and lines, cells separated by '|'.</summary>
    private static StandIn StandInOver(Dictionary<string, string[]> files)
    {
        // Each Files entry becomes one object written to a fresh empty StandIn. Each line's '|'
        // separators are swapped for tabs first, so no cell text may contain a '|' of its own.
        var standIn = StandIn.Empty();
        foreach (var (name, lines) in files)
            standIn.Write(name, [.. lines.Select(l => l.Replace('|', '\t'))]);
        return standIn;
    }

    /// <summary>The app with the index services reading the stand-in and the live reading a fixed one.</summary>
    public sealed class App() : AppFactory(services => services.AddScoped<ISqlServerMonitoringService, FakeMetrics>())
    {
        /// <summary>
        /// Built once with the fixture, so every test in the class reads the same Files data
        /// through the same StandIn.
        /// </summary>
        public StandIn StandIn { get; } = StandInOver(Files);

        protected override void Dispose(bool disposing)
        {
            // The app is disposed and its data folder removed before the StandIn it was reading is
            // disposed.
            base.Dispose(disposing);
            StandIn.Dispose();
        }
    }

    /// <summary>
    /// Fixed health reading. The performance overview test checks its BlockedProcesses of 2 and its
    /// single slow query (slowQueriesCount 1) against what the Metrics handler returns.
    /// </summary>
    private sealed class FakeMetrics : HealthReadingFake
    {
        public override Task<DatabaseHealthMetrics> GetHealthMetricsAsync(string connectionString, bool includeSlowQueries = true, bool includeFragmentation = false) =>
            Task.FromResult(new DatabaseHealthMetrics
            {
                CpuUsagePercent = 12, MemoryUsageMB = 4096, ActiveConnections = 9, BlockedProcesses = 2,
                WaitStats = { new WaitStatistic { WaitType = "PAGEIOLATCH_SH", WaitTimeMs = 900, WaitingTasksCount = 4 } },
                SlowQueries = { new QueryAnalysis.Core.Models.QueryPerformanceInfo { QueryText = "SELECT 1", AvgDurationMs = 800, AvgCpuTimeMs = 600 } },
            });
    }

    private readonly App _app;

    /// <summary>
    /// xUnit injects the shared App fixture, so the store and the scans persist across the tests of
    /// this class.
    /// </summary>
    public IndexTests(App app) => _app = app;

    /// <summary>The stand-in as a server of the app; the first caller scans it once through the page, as an admin would.</summary>
    private async Task<(HttpClient Client, string Id)> ScannedServerAsync()
    {
        // A new client signs in on every call, so each test carries its own auth cookie.
        var client = await _app.AdminClientAsync();
        var id = await _app.WithStoreAsync(async db =>
        {
            // The server row is found by name, which makes the call idempotent: the first caller
            // inserts it and later callers get the same id.
            var server = await db.SqlServerInstances.FirstOrDefaultAsync(s => s.Name == "standin");
            if (server != null) return server.Id;
            server = new SqlServerInstance { Name = "standin", ConnectionString = _app.StandIn.ConnectionString, Status = ServerStatus.Online };
            db.SqlServerInstances.Add(server);
            await db.SaveChangesAsync();
            return server.Id;
        });
        // Scans run only while the store holds no IndexScanRun at all, so only the first test pays
        // for them. If any run row already exists, no new scan is made.
        if (!await _app.WithStoreAsync(db => db.IndexScanRuns.AnyAsync()))
            foreach (var type in new[] { "Fragmented", "Unused", "Duplicate", "Missing" })
            {
                // One ScanNow post per scan type, with the antiforgery token taken from this
                // server's index-health page.
                var scan = await PostJsonAsync(client, "/performance/index-health?handler=ScanNow", new { selectedServerId = id, scanType = type }, $"/performance/index-health?SelectedServerId={id}");
                Assert.True(scan.GetProperty("success").GetBoolean(), scan.ToString());
            }
        return (client, id);
    }

    /// <summary>
    /// GetStringAsync throws on a non-success status, so a failing handler fails the test before
    /// any parsing happens.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(HttpClient client, string url) =>
        JsonDocument.Parse(await client.GetStringAsync(url)).RootElement;

    /// <summary>Posts a JSON body with the antiforgery token of <paramref name="page"/> in the X-CSRF-TOKEN header.</summary>
    private static async Task<JsonElement> PostJsonAsync(HttpClient client, string url, object body, string page)
    {
        // The handler takes a JSON body, so the token travels in the X-CSRF-TOKEN header and not
        // as a form field.
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        request.Headers.Add("X-CSRF-TOKEN", await AppFactory.TokenAsync(client, page));
        var response = await client.SendAsync(request);
        // Asserted before parsing. A handler that answers with success=false still has to return
        // 200.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private static string[] Names(JsonElement data, string property) =>
        data.EnumerateArray().Select(e => e.GetProperty(property).GetString()!).ToArray();

    [Fact]
    public async Task Scan_stores_results_that_the_index_health_page_pages_and_the_worklist_lists()
    {
        var (client, id) = await ScannedServerAsync();

        // Include loads each run's Skips, which the assertions on skipped databases read.
        var runs = await _app.WithStoreAsync(db => db.IndexScanRuns.Include(r => r.Skips).Where(r => r.ServerId == id).ToListAsync());
        var fragmentedRun = runs.Single(r => r.ScanType == IndexScanType.Fragmented);
        // Shop is read and yields its two fragmented indexes, and Broken is skipped: 1 scanned, 1
        // skipped, 2 items, status Partial. The other runs are expected to succeed with 1 unused
        // index (IX_Orders_Customer; PK_Orders is left out), 2 duplicates and 2 missing
        // suggestions.
        Assert.Equal((IndexScanStatus.Partial, 2, 1, 1), (fragmentedRun.Status, fragmentedRun.ItemCount, fragmentedRun.DatabasesScanned, fragmentedRun.DatabasesSkipped));
        Assert.Equal("Broken", fragmentedRun.Skips.Single().DatabaseName);
        // The numeric size and the literal columns of the duplicate query read as their CASTs say; the primary key is no unused index.
        Assert.All(runs.Where(r => r.ScanType != IndexScanType.Fragmented), r => Assert.Equal((IndexScanStatus.Succeeded, r.ScanType == IndexScanType.Unused ? 1 : 2), (r.Status, r.ItemCount)));

        // Both Shop rows (45 % and 20 %) pass minFragmentation 10. With pageSize 1 that gives
        // totalCount 2 and totalPages 2. Page 2 holds the 20 % index, so rows come highest first,
        // and the run's partial status and the Broken skip come with each page.
        var page2 = await JsonAsync(client, $"/performance/index-health?handler=Fragmented&selectedServerId={id}&pageSize=1&currentPage=2&minFragmentation=10");
        Assert.Equal((2, 2, "partial"), (page2.GetProperty("totalCount").GetInt32(), page2.GetProperty("totalPages").GetInt32(), page2.GetProperty("status").GetString()));
        Assert.Equal(["IX_Orders_Customer"], Names(page2.GetProperty("data"), "indexName"));
        // At 20 % the suggested action is REORGANIZE. The 45 % index becomes a REBUILD in the
        // script test.
        Assert.Equal("REORGANIZE", page2.GetProperty("data")[0].GetProperty("action").GetString());
        Assert.Equal(["Broken"], Names(page2.GetProperty("skippedDatabases"), "databaseName"));
        // Raising the threshold to 30 keeps only the 45 % index, along with a single
        // recommendation.
        var above30 = await JsonAsync(client, $"/performance/index-health?handler=Fragmented&selectedServerId={id}&minFragmentation=30");
        Assert.Equal(["IX_Orders_Date"], Names(above30.GetProperty("data"), "indexName"));
        Assert.Equal(1, above30.GetProperty("recommendations").GetArrayLength());

        var unused = await JsonAsync(client, $"/performance/index-health?handler=Unused&selectedServerId={id}");
        // The size comes from the decimal(33,12) cell 39.0625 and reaches JSON exactly.
        Assert.Equal([39.0625], unused.GetProperty("data").EnumerateArray().Select(r => r.GetProperty("indexSizeMB").GetDouble()));
        // Files dates the server start 30 days back. For that start time the page reports the
        // usage counters as trustworthy.
        Assert.True(unused.GetProperty("usageStatsTrustworthy").GetBoolean());

        // types restricts rows to missing and fragmented. Rows of both types are merged in one
        // priority order.
        var worklist = await JsonAsync(client, $"/performance/index-health?handler=Worklist&selectedServerId={id}&types=missing,fragmented&pageSize=10");
        var items = worklist.GetProperty("data").EnumerateArray()
            .Select(r => (r.GetProperty("type").GetString(), r.GetProperty("priority").GetString(), r.GetProperty("indexName").GetString())).ToArray();
        // The suggestions are named IX_Orders_ plus their equality column. The 1000-seek Status
        // suggestion ranks High, and the 45 % index ranks Medium, ahead of both Low rows.
        Assert.Equal([("missing", "High", "IX_Orders_Status"), ("fragmented", "Medium", "IX_Orders_Date"), ("missing", "Low", "IX_Orders_Region"), ("fragmented", "Low", "IX_Orders_Customer")], items);
        // Headers list all four types in a fixed order even though the rows were filtered to two.
        Assert.Equal(["fragmented", "unused", "duplicate", "missing"], Names(worklist.GetProperty("headers"), "type"));
    }

    [Fact]
    public async Task Maintenance_script_holds_a_statement_per_ticked_row_of_this_server()
    {
        var (client, id) = await ScannedServerAsync();
        // No types filter and pageSize 50, so every row of every type fits on one page.
        var worklist = await JsonAsync(client, $"/performance/index-health?handler=Worklist&selectedServerId={id}&pageSize=50");
        // Single throws if the pair is missing or appears twice, which also checks that each
        // worklist row is unique per type and index.
        long Row(string type, string index) => worklist.GetProperty("data").EnumerateArray()
            .Single(r => r.GetProperty("type").GetString() == type && r.GetProperty("indexName").GetString() == index).GetProperty("rowId").GetInt64();
        // 999_999 is no row id of this server. The expected count of 4 shows it is dropped, not
        // scripted.
        var ids = new[] { Row("fragmented", "IX_Orders_Date"), Row("fragmented", "IX_Orders_Customer"), Row("unused", "IX_Orders_Customer"), Row("missing", "IX_Orders_Status"), 999_999 };

        var result = await PostJsonAsync(client, "/performance/index-health?handler=GenerateScript", new { selectedServerId = id, ids }, $"/performance/index-health?SelectedServerId={id}");

        Assert.Equal(4, result.GetProperty("count").GetInt32());
        // Comment lines, blank lines, GO separators and anything before the first USE are removed,
        // leaving only statements.
        var statements = result.GetProperty("script").GetString()!.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("--") && l != "GO").SkipWhile(l => !l.StartsWith("USE")).ToArray();
        // A single USE for Shop, then the statements in the order create, rebuild (45 %),
        // reorganize (20 %), drop (unused). This order does not follow the order of the ticked
        // ids.
        Assert.Equal(
        [
            "USE [Shop];",
            "CREATE NONCLUSTERED INDEX [IX_Orders_Status] ON [dbo].[Orders] ([Status]) INCLUDE ([Total]);",
            "ALTER INDEX [IX_Orders_Date] ON [dbo].[Orders] REBUILD WITH (MAXDOP = 1);",
            "ALTER INDEX [IX_Orders_Customer] ON [dbo].[Orders] REORGANIZE;",
            "DROP INDEX [IX_Orders_Customer] ON [dbo].[Orders];",
        ], statements);
        // Generating a script is audited under the server's name, even though nothing runs on the
        // server.
        Assert.True(await _app.WithStoreAsync(db => db.AuditLog.AnyAsync(a => a.Action == "IndexMaintenanceScriptGenerated" && a.Target == "standin")));
    }

    [Theory]
    [InlineData("REORGANIZE", true)]
    [InlineData("DROP", false)]
    public async Task Maintenance_runs_rebuild_reorganize_or_statistics_and_refuses_other_types(string type, bool runs)
    {
        // One test case reorganizes and succeeds; the other asks for a DROP, which the handler
        // refuses with success=false and status 200.
        var (client, id) = await ScannedServerAsync();

        var result = await PostJsonAsync(client, "/performance/index-health?handler=Maintenance",
            new { selectedServerId = id, databaseName = "Shop", schemaName = "dbo", tableName = "Orders", indexName = "IX_Orders_Date", maintenanceType = type },
            $"/performance/index-health?SelectedServerId={id}");

        Assert.Equal(runs, result.GetProperty("success").GetBoolean());
        // Both outcomes are audited. Details end with the requested type, and Success records
        // whether it ran.
        Assert.True(await _app.WithStoreAsync(db => db.AuditLog.AnyAsync(a => a.Action == "IndexMaintenance" && a.Details!.EndsWith("Type=" + type) && a.Success == runs)));
    }

    [Fact]
    public async Task Missing_index_page_lists_the_suggestions_above_the_impact_filter()
    {
        var (client, id) = await ScannedServerAsync();

        // MinImpactScore 1000 lets the 1000-seek Status suggestion through and filters out the
        // 10-seek Region one.
        var html = await client.GetStringAsync($"/performance/missing-indexes?SelectedServerId={id}&MinImpactScore=1000");

        Assert.Contains("[Status]", html);
        Assert.DoesNotContain("[Region]", html);
        // The page embeds the AnalyzeImpact handler URL that the impact-analysis test posts to.
        Assert.Contains("/performance/missing-indexes?handler=AnalyzeImpact", html);
    }

    /// <summary>
    /// Shop's existing indexes are PK_Orders (key OrderId) and IX_Orders_Customer (key CustomerId,
    /// include OrderDate). The same key and include make it redundant. OrderDate as a second key
    /// extends the existing key. An extra include widens its includes. A Status key overlaps
    /// nothing and becomes a new index.
    /// </summary>
    [Theory]
    [InlineData("[CustomerId]", "", "[OrderDate]", "Redundant", "ExactDuplicate", "")]
    [InlineData("[CustomerId]", "[OrderDate]", "", "Extend", "ExistingIsPrefix", "CREATE NONCLUSTERED INDEX [IX_Orders_Customer] ON [dbo].[Orders] ([CustomerId], [OrderDate]) WITH (DROP_EXISTING = ON);")]
    [InlineData("[CustomerId]", "", "[Total]", "Extend", "SameKeyExtendIncludes", "CREATE NONCLUSTERED INDEX [IX_Orders_Customer] ON [dbo].[Orders] ([CustomerId]) INCLUDE ([OrderDate], [Total]) WITH (DROP_EXISTING = ON);")]
    [InlineData("[Status]", "", "[Total]", "CreateNew", null, null)]
    public async Task Impact_analysis_weighs_the_suggestion_against_the_tables_indexes(string equality, string inequality, string included,
        string action, string? relation, string? alterSql)
    {
        var (client, id) = await ScannedServerAsync();

        var impact = await PostJsonAsync(client, "/performance/missing-indexes?handler=AnalyzeImpact",
            new { serverId = id, databaseName = "Shop", schemaName = "dbo", tableName = "Orders", equalityColumns = equality, inequalityColumns = inequality, includedColumns = included },
            $"/performance/missing-indexes?SelectedServerId={id}");

        // Every case reads Shop without an error, so the answers come from the data files.
        Assert.Equal(0, impact.GetProperty("analysisErrors").GetArrayLength());
        // 12,000 bytes is bytes_per_row 12 times row_count 1000 from the serverproperty file. The
        // 2 existing indexes are the two rows of shop.sys.indexes.
        Assert.Equal((12_000L, 2), (impact.GetProperty("estimatedTotalSizeBytes").GetInt64(), impact.GetProperty("existingIndexes").GetArrayLength()));
        Assert.Equal(action, impact.GetProperty("overallAction").GetString());
        var options = impact.GetProperty("mergeOptions").EnumerateArray().ToArray();
        // Only IX_Orders_Customer can be related to a suggestion. A case with no relation produces
        // no merge option, and the redundant case produces one with empty alterSql.
        Assert.Equal(relation == null ? 0 : 1, options.Length);
        if (relation != null)
            Assert.Equal(("IX_Orders_Customer", relation, alterSql),
                (options[0].GetProperty("existingIndexName").GetString(), options[0].GetProperty("relation").GetString(), options[0].GetProperty("alterSql").GetString()));
    }

    [Fact]
    public async Task Performance_overview_answers_with_the_names_its_view_reads()
    {
        var (client, id) = await ScannedServerAsync();
        // Property names the page's script reads as data.X and w.X are scraped from the HTML.
        // "error" is left out and the rest are checked against the handler JSON.
        var html = await client.GetStringAsync($"/performance?SelectedServerId={id}");
        var read = Regex.Matches(html, @"\bdata\.(\w+)").Select(m => m.Groups[1].Value).Where(n => n != "error").ToHashSet();
        var readPerWait = Regex.Matches(html, @"\bw\.(\w+)").Select(m => m.Groups[1].Value).ToHashSet();

        var metrics = await JsonAsync(client, $"/performance?handler=Metrics&selectedServerId={id}");
        var indexes = await JsonAsync(client, $"/performance?handler=IndexHealth&selectedServerId={id}");

        var written = metrics.EnumerateObject().Concat(indexes.EnumerateObject()).Select(p => p.Name).ToHashSet();
        // Each name the view reads must appear in the Metrics or IndexHealth JSON. A renamed
        // property fails here and not silently in the browser.
        Assert.Empty(read.Except(written));
        // The wait fields the view reads are checked against the first wait row, which is the
        // single PAGEIOLATCH_SH entry of FakeMetrics.
        Assert.Empty(readPerWait.Except(metrics.GetProperty("waitStats")[0].EnumerateObject().Select(p => p.Name)));
        Assert.Equal((2, 1, 8, 75.0), (metrics.GetProperty("blockedProcesses").GetInt32(), metrics.GetProperty("slowQueriesCount").GetInt32(),
            indexes.GetProperty("totalIndexes").GetInt32(), indexes.GetProperty("healthScore").GetDouble()));
    }

    /// <summary>Keeps the formatted text of every log entry.</summary>
    private sealed class LogText : ILogger<IndexMonitoringService>
    {
        public StringBuilder Text { get; } = new();
        /// <summary>
        /// No scopes are kept, and IsEnabled answers true for every level, so each entry's
        /// formatted text is recorded.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Text.AppendLine(formatter(state, exception));
    }

    [Fact]
    public async Task A_failed_index_read_logs_the_server_and_not_its_password()
    {
        var log = new LogText();
        // The service is built directly, outside the app's container, with this logger. The second
        // argument is passed as null!.
        var service = new IndexMonitoringService(log, null!);

        // The connection string points at a port with nothing listening and a 2 s connect timeout,
        // so opening fails with SqlException.
        await Assert.ThrowsAsync<Microsoft.Data.SqlClient.SqlException>(() =>
            service.GetAllIndexesAsync("Server=127.0.0.1,1;User ID=monitor;Password=hunter2;Encrypt=False;Connect Timeout=2"));

        // The log names the server it failed to reach but holds no part of the password value from
        // the connection string.
        Assert.Contains("127.0.0.1,1", log.Text.ToString());
        Assert.DoesNotContain("hunter2", log.Text.ToString());
    }

    [Fact]
    public async Task Indexes_export_writes_a_row_per_index_in_invariant_numbers()
    {
        var (client, id) = await ScannedServerAsync();

        // Export is a form post. Its antiforgery token is read from the Indexes page of the same
        // server.
        var response = await AppFactory.PostFormAsync(client, "/Performance/Indexes?handler=ExportIndexData",
            new() { ["SelectedServerId"] = id, ["ViewFilter"] = "fragmented" }, $"/Performance/Indexes?SelectedServerId={id}");

        // One header line plus one line per fragmented Shop index gives 3 lines.
        var lines = (await response.Content.ReadAsStringAsync()).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, lines.Length);
        // Numbers appear in invariant form (45.0, 1562.5), the flags as False, and empty key and
        // include lists as quoted empty cells.
        Assert.StartsWith("dbo,Orders,IX_Orders_Date,NONCLUSTERED,45.0,1562.5,200000,5000000,False,False,False,\"\",\"\",10,5,0,900,", lines[1]);
        // Each line ends with a usage label and the suggested action; 10 seeks against 900 updates
        // reads as write-heavy.
        Assert.EndsWith(",Write-heavy,REBUILD", lines[1]);
    }
}
