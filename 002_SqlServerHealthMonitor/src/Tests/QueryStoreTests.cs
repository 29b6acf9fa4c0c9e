/*
 * Tests Query Store collection, the page's JSON handlers, plan-regression alerting and the pure
 * helpers behind them. The App fixture hosts the web app next to two StandIn servers: one on the
 * shipped data files and one whose copied files report an older major version. Each test registers
 * fresh servers under random names, so the runs, regressions and alerts it reads are its own.
 * Handler tests fetch an antiforgery token, post JSON and parse the JSON reply, and store checks
 * go through WithStoreAsync. The last three tests call the evaluator, the alert planner and the
 * script builder directly, with worked numbers.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>Query Store collection, the page's handlers and the plan-regression alerts, with the
/// SQL Server stand-in answering in this process.</summary>
public class QueryStoreTests : IClassFixture<QueryStoreTests.App>
{
    /// <summary>The app, one stand-in on the shipped data files and one answering as SQL Server 2014.</summary>
    public sealed class App : AppFactory
    {
        /// <summary>
        /// StandIn on the shipped data; most collections in this class read from it.
        /// </summary>
        public StandIn Current { get; } = new();
        /// <summary>
        /// Starts from an empty folder, which the constructor fills.
        /// </summary>
        public StandIn Sql2014 { get; } = StandIn.Empty();

        public App()
        {
            // Copies every shipped data file, then rewrites the version row of serverproperty.tsv
            // from 16 to 12, so this server differs from Current only in the version it reports.
            foreach (var file in Directory.GetFiles(StandIn.ShippedData))
                File.Copy(file, Path.Combine(Sql2014.Folder, Path.GetFileName(file)));
            var properties = Path.Combine(Sql2014.Folder, "serverproperty.tsv");
            File.WriteAllText(properties, File.ReadAllText(properties).Replace("ProductMajorVersion\tnvarchar(128)\t16", "ProductMajorVersion\tnvarchar(128)\t12"));
        }

        protected override void Dispose(bool disposing)
        {
            // The app is disposed before the StandIn servers it connects to.
            base.Dispose(disposing);
            Current.Dispose();
            Sql2014.Dispose();
        }
    }

    private const string Page = "/performance/query-store";

    private readonly App _app;

    public QueryStoreTests(App app) => _app = app;

    /// <summary>
    /// The Guid in the name makes each call a new server, so the later SingleAsync lookups by
    /// ServerId find only this test's run; Status Online is written directly, with no connection
    /// made.
    /// </summary>
    private Task<string> AddServerAsync(string connectionString) => _app.WithStoreAsync(async db =>
    {
        var server = new SqlServerInstance { Name = "qs-" + Guid.NewGuid().ToString("N"), ConnectionString = connectionString, Status = ServerStatus.Online };
        db.SqlServerInstances.Add(server);
        await db.SaveChangesAsync();
        return server.Id;
    });

    private static async Task<JsonElement> PostAsync(HttpClient client, string handler, object body)
    {
        // Each JSON post fetches a fresh antiforgery token from the page first and sends it as a
        // header.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{Page}?handler={handler}") { Content = JsonContent.Create(body) };
        request.Headers.Add("X-CSRF-TOKEN", await AppFactory.TokenAsync(client, Page));
        var response = await client.SendAsync(request);
        // Handlers report refusals in the JSON body with status 200, so every call asserts 200 and
        // callers check the success and error fields.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private static async Task<JsonElement> GetAsync(HttpClient client, string query) =>
        JsonDocument.Parse(await client.GetStringAsync($"{Page}?{query}")).RootElement;

    /// <summary>A new server on the stand-in with one manual collection behind it.</summary>
    private async Task<(HttpClient Client, string ServerId)> CollectedServerAsync()
    {
        var client = await _app.AdminClientAsync();
        var id = await AddServerAsync(_app.Current.ConnectionString);
        Assert.True((await PostAsync(client, "CollectNow", new { selectedServerId = id })).GetProperty("success").GetBoolean());
        return (client, id);
    }

    /// <summary>
    /// Reads one integer field from each element of a JSON array, in array order.
    /// </summary>
    private static long[] Longs(JsonElement items, string name) =>
        items.EnumerateArray().Select(i => i.GetProperty(name).GetInt64()).ToArray();

    [Fact]
    public async Task Collect_now_stores_the_regressions_that_the_regressions_handler_pages()
    {
        var client = await _app.AdminClientAsync();
        var id = await AddServerAsync(_app.Current.ConnectionString);
        // Before any run exists the handler reports the status "never".
        Assert.Equal("never", (await GetAsync(client, $"handler=Regressions&selectedServerId={id}")).GetProperty("status").GetString());

        var collected = await PostAsync(client, "CollectNow", new { selectedServerId = id });

        // SalesDb is read; InventoryDb's Query Store is read-only and the other databases have it off.
        Assert.Equal((true, "Partial", 2, 1, 6), (collected.GetProperty("success").GetBoolean(), collected.GetProperty("status").GetString(),
            collected.GetProperty("regressions").GetInt32(), collected.GetProperty("databasesScanned").GetInt32(), collected.GetProperty("databasesSkipped").GetInt32()));
        // The stored run mirrors the reply: Partial, triggered manually, a 24-hour lookback and an
        // item count equal to the two regressions kept.
        var run = await _app.WithStoreAsync(db => db.QueryStoreCollectionRuns.Include(r => r.Regressions).Include(r => r.Skips).SingleAsync(r => r.ServerId == id));
        Assert.Equal((QueryStoreRunStatus.Partial, true, 24, 2), (run.Status, run.TriggeredManually, run.LookbackHours, run.ItemCount));
        Assert.Equal([4411L, 4702L], run.Regressions.Select(r => r.QueryId).Order());
        // Ordering by Id and taking the last match picks the newest entry, since other tests in
        // the class write the same action.
        var audit = await _app.WithStoreAsync(db => db.AuditLog.OrderBy(a => a.Id).LastAsync(a => a.Action == "QueryStoreManualCollection"));
        Assert.Equal("Status=Partial, Regressions=2, Skipped=6", audit.Details);

        // Costliest first, one a page.
        var first = await GetAsync(client, $"handler=Regressions&selectedServerId={id}&pageSize=1&currentPage=1");
        // The reply gives the run status in lower case; with a page size of 1, two regressions
        // make two pages.
        Assert.Equal(("partial", 2, 2, true, 24), (first.GetProperty("status").GetString(), first.GetProperty("totalCount").GetInt32(),
            first.GetProperty("totalPages").GetInt32(), first.GetProperty("triggeredManually").GetBoolean(), first.GetProperty("lookbackHours").GetInt32()));
        var top = Assert.Single(first.GetProperty("items").EnumerateArray());
        // Query 4411 comes first as the costlier regression, at 78.4 seconds an hour against query
        // 4702 on the next page.
        Assert.Equal(("SalesDb", 4411L, 9377L, 9120L, 48.8, 3.1, 15.6, 78.4, 41233L),
            (top.GetProperty("databaseName").GetString(), top.GetProperty("queryId").GetInt64(), top.GetProperty("currentPlanId").GetInt64(), top.GetProperty("baselinePlanId").GetInt64(),
             top.GetProperty("currentAvgDurationMs").GetDouble(), top.GetProperty("baselineAvgDurationMs").GetDouble(), top.GetProperty("regressionFactor").GetDouble(),
             top.GetProperty("estimatedImpactSecondsPerHour").GetDouble(), top.GetProperty("currentExecutions").GetInt64()));
        var second = await GetAsync(client, $"handler=Regressions&selectedServerId={id}&pageSize=1&currentPage=2");
        Assert.Equal([4702L], Longs(second.GetProperty("items"), "queryId"));
        Assert.Equal("usp_ProductSales", second.GetProperty("items")[0].GetProperty("objectName").GetString());
        var skipped = first.GetProperty("skipped");
        // Skips come back grouped by reason, two groups for six skipped databases; the read-only
        // group carries the error detail of its database.
        Assert.Equal(["NotEnabled", "ReadOnly"], skipped.EnumerateArray().Select(s => s.GetProperty("reason").GetString()));
        Assert.Equal("Query Store has reached MAX_STORAGE_SIZE_MB", skipped[1].GetProperty("errorDetail").GetString());

        // The database filter and the database list of the run.
        Assert.Equal(0, (await GetAsync(client, $"handler=Regressions&selectedServerId={id}&databaseFilter=InventoryDb")).GetProperty("totalCount").GetInt32());
        // The database list covers the scanned database and the skipped ones, seven in all, sorted
        // without regard to case, so ReportingDb and SalesDb come before tempdb while master sits
        // between InventoryDb and ReportingDb.
        var databases = await GetAsync(client, $"handler=Databases&selectedServerId={id}");
        Assert.Equal(["InventoryDb", "master", "model", "msdb", "ReportingDb", "SalesDb", "tempdb"], databases.EnumerateArray().Select(d => d.GetString()));

        // Plan 9377 is the current plan of query 4411; its XML comes back as a showplan document.
        var plan = await GetAsync(client, $"handler=Plan&selectedServerId={id}&database=SalesDb&planId=9377");
        Assert.True(plan.GetProperty("hasPlan").GetBoolean());
        Assert.StartsWith("<ShowPlanXML", plan.GetProperty("xml").GetString());
    }

    [Fact]
    public async Task Collect_now_refuses_or_reports_what_it_could_not_collect()
    {
        var admin = await _app.AdminClientAsync();
        var busy = await AddServerAsync(_app.Current.ConnectionString);
        await _app.WithStoreAsync(async db =>
        {
            // A Running run started a minute ago marks this server as busy, so a new collection is
            // refused and the regressions handler reports "running".
            db.QueryStoreCollectionRuns.Add(new QueryStoreCollectionRun { ServerId = busy, StartedAt = DateTime.UtcNow.AddMinutes(-1), Status = QueryStoreRunStatus.Running });
            return await db.SaveChangesAsync();
        });
        // Without a login the role check answers, even for the busy server.
        var anonymous = _app.Client();
        foreach (var (client, serverId, error) in new[]
        {
            (anonymous, busy, "Administrator role required."),
            (admin, "", "Missing parameters"),
            (admin, "unknown", "Server not found"),
        })
        {
            var json = await PostAsync(client, "CollectNow", new { selectedServerId = serverId });
            Assert.Equal((false, error), (json.GetProperty("success").GetBoolean(), json.GetProperty("error").GetString()));
        }
        var refused = await PostAsync(admin, "CollectNow", new { selectedServerId = busy });
        Assert.StartsWith("A collection is already running for this server", refused.GetProperty("error").GetString());
        Assert.Equal("running", (await GetAsync(admin, $"handler=Regressions&selectedServerId={busy}")).GetProperty("status").GetString());

        // A server that drops every connection: the run is stored as Failed, the page still shows no collection.
        using var closed = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system choose a free port; the loop below accepts each connection and
        // closes it at once, so the client sees a dropped connection.
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            // The loop runs until the listener is disposed at the end of the test; the exceptions
            // that then end the accept call are swallowed.
            try { while (true) (await closed.AcceptTcpClientAsync()).Dispose(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        });
        var down = await AddServerAsync($"Server=127.0.0.1,{port};User ID=monitor;Password=x;Encrypt=False");
        var failed = await PostAsync(admin, "CollectNow", new { selectedServerId = down });
        Assert.Equal((false, "Failed"), (failed.GetProperty("success").GetBoolean(), failed.GetProperty("status").GetString()));
        Assert.False(string.IsNullOrEmpty(failed.GetProperty("error").GetString()));
        var failedRun = await _app.WithStoreAsync(db => db.QueryStoreCollectionRuns.SingleAsync(r => r.ServerId == down));
        // A failed run is still stored, with status Failed and an end time.
        Assert.Equal((QueryStoreRunStatus.Failed, true), (failedRun.Status, failedRun.CompletedAt.HasValue));
        Assert.Equal("never", (await GetAsync(admin, $"handler=Regressions&selectedServerId={down}")).GetProperty("status").GetString());
        // The audit entry of the manual collection records the failure as well.
        Assert.False((await _app.WithStoreAsync(db => db.AuditLog.OrderBy(a => a.Id).LastAsync(a => a.Action == "QueryStoreManualCollection"))).Success);

        // SQL Server 2014 has no Query Store: one skip for the whole server, no database read.
        var old = await AddServerAsync(_app.Sql2014.ConnectionString);
        // One server-wide skip and no database scanned still count as success with status Partial.
        var partial = await PostAsync(admin, "CollectNow", new { selectedServerId = old });
        Assert.Equal((true, "Partial", 0, 0, 1), (partial.GetProperty("success").GetBoolean(), partial.GetProperty("status").GetString(),
            partial.GetProperty("regressions").GetInt32(), partial.GetProperty("databasesScanned").GetInt32(), partial.GetProperty("databasesSkipped").GetInt32()));
        var skip = Assert.Single((await GetAsync(admin, $"handler=Regressions&selectedServerId={old}")).GetProperty("skipped").EnumerateArray());
        Assert.Equal(("VersionTooOld", "(server)"), (skip.GetProperty("reason").GetString(), skip.GetProperty("sampleDatabases")[0].GetString()));
        // The server-wide skip names no real database, so the database list stays empty.
        Assert.Empty((await GetAsync(admin, $"handler=Databases&selectedServerId={old}")).EnumerateArray());
    }

    [Fact]
    public async Task Scripts_force_and_unforce_the_baseline_plans_of_the_selected_regressions()
    {
        var (client, id) = await CollectedServerAsync();
        // Every regression id of this server, which the handler receives as the selection.
        var ids = await _app.WithStoreAsync(db => db.QueryStoreRegressions.Where(r => r.ServerId == id).Select(r => r.Id).ToListAsync());

        var force = await PostAsync(client, "GenerateScript", new { selectedServerId = id, ids, mode = "force" });
        Assert.Equal((true, 2), (force.GetProperty("success").GetBoolean(), force.GetProperty("includedCount").GetInt32()));
        var script = force.GetProperty("script").GetString()!;
        Assert.Contains("USE [SalesDb];", script);
        Assert.Contains("-- Observed: 48.8 ms on the current plan, 3.1 ms on plan 9120.", script);
        // Both forces sit in the single SalesDb batch, query 4411 before 4702.
        Assert.True(script.IndexOf("EXEC sp_query_store_force_plan @query_id = 4411, @plan_id = 9120;") < script.IndexOf("EXEC sp_query_store_force_plan @query_id = 4702, @plan_id = 9610;"));

        // Only the first id, with the mode spelled in mixed case; the unforce script must hold one
        // EXEC line and no observed-timing comment.
        var unforce = (await PostAsync(client, "GenerateScript", new { selectedServerId = id, ids = ids.Take(1), mode = "Unforce" })).GetProperty("script").GetString()!;
        Assert.Single(unforce.Split('\n'), l => l.StartsWith("EXEC sp_query_store_unforce_plan @query_id = "));
        Assert.DoesNotContain("sp_query_store_force_plan", unforce);
        Assert.DoesNotContain("-- Observed:", unforce);

        // A second server that owns none of the collected regressions, so the same ids match no
        // rows for it.
        var other = await AddServerAsync("Server=elsewhere");
        foreach (var (serverId, selected, error) in new[]
        {
            (id, new List<long>(), "Nothing selected."),
            ("unknown", ids, "Server not found"),
            (other, ids, "No matching rows."),
        })
        {
            var json = await PostAsync(client, "GenerateScript", new { selectedServerId = serverId, ids = selected });
            Assert.Equal((false, error), (json.GetProperty("success").GetBoolean(), json.GetProperty("error").GetString()));
        }
    }

    /// <summary>
    /// Loads this server's alerts with their rules so the rule name and metric type can be checked.
    /// </summary>
    private Task<List<AlertInstance>> AlertsAsync(string serverId) =>
        _app.WithStoreAsync(db => db.AlertInstances.Include(a => a.AlertRule).Where(a => a.ServerId == serverId).ToListAsync());

    private async Task DetectAsync()
    {
        using var scope = _app.Services.CreateScope();
        // Runs one detection pass in a new service scope.
        await scope.ServiceProvider.GetRequiredService<IPlanRegressionDetectionService>().DetectAndAlertAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Query_store_regressions_alert_once_within_the_cooldown()
    {
        var (_, id) = await CollectedServerAsync();

        // Two passes back to back: the second sees the same regressions, but within the cooldown
        // it raises nothing new, so two alerts remain, not four.
        await DetectAsync();
        await DetectAsync();

        var alerts = await AlertsAsync(id);
        Assert.Equal(2, alerts.Count);
        Assert.All(alerts, a => Assert.Equal(("System: Plan Regression Detected", MetricType.QueryPlanRegression), (a.AlertRule.RuleName, a.AlertRule.MetricType)));
        // The fingerprint is qs, server, database, query id, then current plan > baseline plan,
        // the token format the alert planner builds.
        Assert.Equal([$"qs:{id}:SalesDb:4411:9377>9120", $"qs:{id}:SalesDb:4702:9655>9610"],
            alerts.Select(a => JsonDocument.Parse(a.AdditionalData).RootElement.GetProperty("fingerprint").GetString()).Order());
        // ActualValue holds the estimated seconds per hour: 78.4 is query 4411's impact, as in the
        // collection test.
        Assert.Equal([61.0, 78.4], alerts.Select(a => Math.Round(a.ActualValue, 1)).Order());
    }

    [Fact]
    public async Task Plan_cache_history_alerts_a_slower_new_plan_once_within_the_cooldown()
    {
        // No Query Store run for this server: its stored plan-cache history is judged instead.
        var id = await AddServerAsync("Server=plancache");
        var now = DateTime.UtcNow;
        // Builds one history row from a query hash, plan hash, age in minutes, average duration
        // and execution count; the text sample only prefixes the hash.
        QueryPerformanceHistory Row(string query, string plan, int minutesAgo, double avgMs, long executions) => new()
        {
            ServerId = id, QueryHash = query, QueryPlanHash = plan, Timestamp = now.AddMinutes(-minutesAgo), AvgDurationMs = avgMs,
            ExecutionCount = executions, QueryTextSample = "SELECT " + query,
        };
        await _app.WithStoreAsync(async db =>
        {
            db.QueryPerformanceHistories.AddRange(
                // 100 × 20 ms and 300 × 40 ms before: a 35 ms baseline; 60 ms now is past +50 %.
                Row("0xA1", "0x01", 60, 20, 100), Row("0xA1", "0x02", 50, 40, 300), Row("0xA1", "0x03", 10, 60, 20),
                // 52 ms against a 35 ms baseline stays under +50 %.
                Row("0xB2", "0x01", 60, 20, 100), Row("0xB2", "0x02", 50, 40, 300), Row("0xB2", "0x03", 10, 52, 20),
                // Slower, but the new plan ran only 9 times.
                Row("0xC3", "0x01", 60, 20, 100), Row("0xC3", "0x03", 10, 90, 9),
                // Outside the two-hour window: no old plan left to compare with.
                Row("0xD4", "0x01", 180, 20, 100), Row("0xD4", "0x03", 10, 90, 50));
            return await db.SaveChangesAsync();
        });

        // Two passes again; the cooldown keeps it to one alert.
        await DetectAsync();
        await DetectAsync();

        var alert = Assert.Single(await AlertsAsync(id));
        var data = JsonDocument.Parse(alert.AdditionalData).RootElement;
        // Only 0xA1 alerts: the baseline is (100 × 20 + 300 × 40) / 400 = 35 ms and (60 − 35) / 35
        // = 71.4 %, while 0xB2 reaches (52 − 35) / 35 = 48.6 %.
        Assert.Equal(("plancache", "0xA1", "0x03", 35.0, 71.4), (data.GetProperty("source").GetString(), data.GetProperty("queryHash").GetString(),
            data.GetProperty("newPlanHash").GetString(), data.GetProperty("baselineAvgDurationMs").GetDouble(), data.GetProperty("pctIncrease").GetDouble()));
    }

    [Fact]
    public void Evaluator_judges_the_most_recent_plan_against_the_fastest_trusted_baseline()
    {
        var now = DateTime.UtcNow;
        // The plan seen 0 hours ago is the most recent one in every case below, so plan 4 is
        // always the one judged.
        QueryStorePlanStats Plan(long id, double avgMs, long executions, int lastSeenHoursAgo) =>
            new() { PlanId = id, AvgDurationMs = avgMs, Executions = executions, LastSeenUtc = now.AddHours(-lastSeenHoursAgo) };
        // Default thresholds for every case.
        var thresholds = new QueryStoreRegressionThresholds();

        // The fastest baseline with enough executions: plan 2 (9 executions) is passed over for plan 3.
        var verdict = QueryStoreRegressionEvaluator.Evaluate([Plan(1, 100, 50, 5), Plan(2, 10, 9, 4), Plan(3, 60, 20, 3), Plan(4, 300, 600, 0)], 24, thresholds);
        Assert.NotNull(verdict);
        // Factor 300 / 60 = 5.0; impact 600 executions × (300 − 60) ms = 144 s over the 24-hour
        // window, which is 6.0 s an hour.
        Assert.Equal((4L, 3L, 5.0, 6.0), (verdict.Current.PlanId, verdict.Baseline.PlanId, verdict.RegressionFactor, verdict.EstimatedImpactSecondsPerHour));

        // Each case changes one condition of the passing case and must yield null; the cheap one
        // costs 10 × (300 − 100) ms = 2 s over 24 hours, about 0.08 s an hour.
        foreach (var (plans, window) in new (QueryStorePlanStats[], double)[]
        {
            ([Plan(1, 100, 50, 5), Plan(4, 300, 9, 0)], 24),      // the current plan ran too rarely
            ([Plan(1, 5, 50, 5), Plan(4, 19, 600, 0)], 24),       // too fast to judge
            ([Plan(1, 100, 50, 5), Plan(4, 199, 600, 0)], 24),    // less than twice as slow
            ([Plan(1, 100, 9, 5), Plan(4, 300, 600, 0)], 24),     // no baseline with enough executions
            ([Plan(1, 100, 50, 5), Plan(4, 300, 10, 0)], 24),     // costs 0.08 s an hour
            ([Plan(1, 300, 600, 5), Plan(4, 100, 50, 0)], 24),    // the current plan is the faster one
            ([Plan(1, 100, 50, 5), Plan(4, 300, 600, 0)], 0),     // no window
        })
            Assert.Null(QueryStoreRegressionEvaluator.Evaluate(plans, window, thresholds));
    }

    [Fact]
    public void Alert_planner_drops_cheap_and_raised_regressions_then_caps_the_costliest()
    {
        QueryStoreRegression Regression(long queryId, double impact) =>
            new() { ServerId = "s", DatabaseName = "db", QueryId = queryId, CurrentPlanId = 2, BaselinePlanId = 1, EstimatedImpactSecondsPerHour = impact };
        // Impacts in seconds per hour; query 3 at 80 is the costliest and is marked as already
        // raised below.
        var regressions = new[] { Regression(1, 50), Regression(2, 9.9), Regression(3, 80), Regression(4, 30), Regression(5, 10), Regression(6, 70) };
        // BuildToken gives the fingerprint that marks a regression as already alerted.
        var raised = new[] { QueryStoreAlertPlanner.BuildToken(regressions[2]) };
        var thresholds = new QueryStoreAlertThresholds { MaxAlertsPerRun = 2 };

        Assert.Equal("qs:s:db:3:2>1", raised[0]);
        // Query 3 is already raised and query 2 at 9.9 is too cheap, leaving 6 (70), 1 (50), 4
        // (30) and 5 (10); costliest first under a cap of 2 gives 6 and 1.
        Assert.Equal([6L, 1L], QueryStoreAlertPlanner.SelectAlertable(regressions, raised, thresholds).Select(c => c.Regression.QueryId));
        // The cap holds back queries 4 and 5, so two are counted; query 5 at 10 thus passes the
        // cost filter where 9.9 does not.
        Assert.Equal(2, QueryStoreAlertPlanner.CountSuppressedByCap(regressions, raised, thresholds));
        // A cap below one still lets the costliest through.
        Assert.Equal([3L], QueryStoreAlertPlanner.SelectAlertable(regressions, [], new QueryStoreAlertThresholds { MaxAlertsPerRun = 0 }).Select(c => c.Regression.QueryId));
    }

    [Fact]
    public void Plan_scripts_quote_names_keep_catalog_text_in_comments_and_skip_invalid_pairs()
    {
        // The server name and the query text carry newlines and comment markers, which the builder
        // must keep within single-line comments.
        var script = QueryStorePlanScriptBuilder.BuildForcePlan(
        [
            new QueryStoreScriptItem { DatabaseName = "b]db", QueryId = 7, PlanId = 70, QueryTextSample = "SELECT 1 */ DROP TABLE t; --\nGO\nEXEC x" },
            new QueryStoreScriptItem { DatabaseName = "B]DB", QueryId = 3, PlanId = 0 },
            new QueryStoreScriptItem { DatabaseName = "a", QueryId = 5, PlanId = 50, CurrentAvgDurationMs = 12.345, BaselineAvgDurationMs = 1 },
        ], "srv\n-- x", new DateTime(2026, 1, 2, 3, 4, 5));

        // Splitting on Environment.NewLine checks that each comment stays on its own line.
        var lines = script.Split(Environment.NewLine);
        // The newline in the server name became a space and "--" became "- -".
        Assert.Contains("-- Server:    srv - - x", lines);
        Assert.Contains("-- Generated: 2026-01-02 03:04:05 UTC by SQL Server Health Monitor", lines);
        // One batch per database (names compared without case), in name order.
        Assert.Equal(["USE [a];", "USE [b]]db];"], lines.Where(l => l.StartsWith("USE ")));
        Assert.Contains("-- SELECT 1 * / DROP TABLE t; - - GO EXEC x", lines);
        // 12.345 is shown with one decimal as 12.3, and 1 as 1.0.
        Assert.Contains("-- Observed: 12.3 ms on the current plan, 1.0 ms on plan 50.", lines);
        // B]DB adds no USE line of its own, since it matches b]db without case; its zero plan id
        // makes the pair invalid, so it yields this comment and no EXEC.
        Assert.Contains("-- Skipped: query_id 3, plan_id 0 — not a valid pair.", lines);
        // EXEC lines follow the batch order, database a before b]db.
        Assert.Equal(["EXEC sp_query_store_force_plan @query_id = 5, @plan_id = 50;", "EXEC sp_query_store_force_plan @query_id = 7, @plan_id = 70;"],
            lines.Where(l => l.StartsWith("EXEC ")));
        // An empty selection still yields a script, ending with a line saying nothing was
        // selected.
        Assert.EndsWith("-- Nothing selected." + Environment.NewLine, QueryStorePlanScriptBuilder.BuildUnforcePlan([], "srv", DateTime.UtcNow));
    }
}
