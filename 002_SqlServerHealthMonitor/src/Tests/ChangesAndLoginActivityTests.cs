/*
 * Runs the Changes and login-activity pages end to end. Each test gives its own StandIn server
 * data through Write(table, header, rows) and registers the server with pooling off. The shared
 * App fixture turns both timers off, so nothing runs unless a test asks for it. Tests trigger work
 * directly: a Harvest post, or a direct CaptureAsync call through ILoginActivityService. They then
 * check the store rows, the audit log and the HTML or JSON the pages return. The pages show German
 * text, and the assertions compare against it exactly. Servers are shared across tests in the
 * fixture's store, so every query filters by the id the test created.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>Change tracking (/Changes) and login activity (/login-activity) through the app as it
/// runs, reading a SQL Server stand-in that answers from data files each test writes.</summary>
public partial class ChangesAndLoginActivityTests : IClassFixture<ChangesAndLoginActivityTests.App>
{
    /// <summary>The app with its change and login-activity timers off (the tests harvest and
    /// capture themselves) and the monitor's own login excluded.</summary>
    public sealed class App() : AppFactory(services => services
        .Configure<ChangeTrackingSettings>(s => s.Enabled = false)
        .Configure<LoginActivitySettings>(s => { s.Enabled = false; s.ExcludedLogins = "monitor"; }));

    /// <summary>
    /// Shared by all tests in the class, so they must not depend on which other servers or events
    /// already exist.
    /// </summary>
    private readonly App _app;

    /// <summary>
    /// xUnit passes the shared App here for each test instance.
    /// </summary>
    public ChangesAndLoginActivityTests(App app) => _app = app;

    /// <summary>
    /// Returns the Id assigned on save. IsEnabled is left at its default here, unlike the blocking
    /// tests' helper.
    /// </summary>
    private Task<string> AddServerAsync(string name, string connectionString) => _app.WithStoreAsync(async db =>
    {
        var server = new SqlServerInstance { Name = name, ConnectionString = connectionString };
        db.SqlServerInstances.Add(server);
        await db.SaveChangesAsync();
        return server.Id;
    });

    /// <summary>The stand-in's connection string, without connection pooling.</summary>
    private static string NoPooling(StandIn standIn) => standIn.ConnectionString + ";Pooling=false";

    /// <summary>
    /// Posts the Harvest handler with its token read from /Changes, since the handler URL is not a
    /// form page.
    /// </summary>
    private static Task<HttpResponseMessage> HarvestAsync(HttpClient client, string serverId) =>
        AppFactory.PostFormAsync(client, "/Changes?handler=Harvest", new() { ["serverId"] = serverId }, "/Changes");

    /// <summary>The status line the Changes page shows after a harvest.</summary>
    private static async Task<string> StatusAsync(HttpClient client, string serverId) =>
        WebUtility.HtmlDecode(StatusLine().Match(await client.GetStringAsync("/Changes?serverId=" + serverId)).Groups[1].Value);

    /// <summary>
    /// Captures the alert text up to its first tag, for either a success or a danger alert. Callers
    /// HTML-decode the capture so umlauts and other entities compare as plain text.
    /// </summary>
    [GeneratedRegex("<div class=\"alert alert-(?:success|danger)\">([^<]*)<")]
    private static partial Regex StatusLine();

    /// <summary>
    /// A header is a tab-separated list of name:sqltype columns. Every row passed to Write gives
    /// values in the same column order, separated by tabs.
    /// </summary>
    private const string ConfigurationsHeader = "name:nvarchar(35)\tvalue_in_use:bigint";
    private const string DatabasesHeader = "name:nvarchar(128)\trecovery_model_desc:nvarchar(60)";
    /// <summary>
    /// Column layout for the trace table the harvest reads its schema events from.
    /// </summary>
    private const string TraceHeader = "StartTime:datetime\tEventClass:int\tDatabaseName:nvarchar(256)\tObjectName:nvarchar(256)\tObjectType:int\tLoginName:nvarchar(256)";

    [Fact]
    public async Task Harvest_baselines_first_then_stores_each_change_with_the_evaluators_severity_once()
    {
        // Each test gets an empty StandIn of its own, disposed at the end of the test. This keeps
        // one test's tables from leaking into another.
        using var standIn = StandIn.Empty();
        standIn.Write("sys.configurations", ConfigurationsHeader, "max degree of parallelism\t8", "cost threshold for parallelism\t50", "clr enabled\t0");
        standIn.Write("sys.databases", DatabasesHeader, "SalesDb\tFULL", "InventoryDb\tFULL");
        standIn.Write("sys.traces", "path:nvarchar(260)", "default.trc");
        standIn.Write("sys.fn_trace_gettable", TraceHeader);
        // Pooling=false is a standard SqlClient connection keyword, so each harvest opens a new
        // connection to this StandIn.
        var serverId = await AddServerAsync("changes harvest", NoPooling(standIn));
        var client = await _app.AdminClientAsync();

        // The first harvest only records baselines: it reports 0 changes and writes no events.
        Assert.Equal(HttpStatusCode.Redirect, (await HarvestAsync(client, serverId)).StatusCode);
        Assert.Equal("0 neue Änderung(en) erfasst.", await StatusAsync(client, serverId));
        Assert.Equal(0, await _app.WithStoreAsync(db => db.ServerChangeEvents.CountAsync(e => e.ServerId == serverId)));
        // Database settings are keyed as database|column, for example SalesDb|recovery_model_desc.
        Assert.Contains(await _app.WithStoreAsync(db => db.ServerConfigBaselines.Where(b => b.ServerId == serverId).Select(b => b.SettingKey).ToListAsync()),
            key => key == "SalesDb|recovery_model_desc");

        // A local timestamp five minutes back, in a fixed invariant format, so the trace row falls
        // inside the harvest's window regardless of the machine's culture.
        var dropped = DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // Three settings change, SalesDb switches to SIMPLE and InventoryDb disappears; each later
        // becomes one event.
        standIn.Write("sys.configurations", ConfigurationsHeader, "max degree of parallelism\t1", "cost threshold for parallelism\t40", "clr enabled\t1");
        standIn.Write("sys.databases", DatabasesHeader, "SalesDb\tSIMPLE");
        standIn.Write("sys.fn_trace_gettable", TraceHeader, $"{dropped}\t47\tSalesDb\tOrders\t8277\tCONTOSO\\\\jdoe");

        await HarvestAsync(client, serverId);
        // 3 configuration changes + 1 recovery model change + 1 dropped database + 1 trace event =
        // 6.
        Assert.Equal("6 neue Änderung(en) erfasst.", await StatusAsync(client, serverId));
        var events = await _app.WithStoreAsync(db => db.ServerChangeEvents.Where(e => e.ServerId == serverId).ToListAsync());
        // Keyed by ObjectName, so every event must have a distinct name. Severity comes from the
        // evaluator: max degree of parallelism is Critical, cost threshold is Notable and clr
        // enabled is Info.
        Assert.Equal(new Dictionary<string, (ChangeCategory, ChangeSeverity, string?, string?)>
        {
            ["max degree of parallelism"] = (ChangeCategory.ServerConfiguration, ChangeSeverity.Critical, "8", "1"),
            ["cost threshold for parallelism"] = (ChangeCategory.ServerConfiguration, ChangeSeverity.Notable, "50", "40"),
            ["clr enabled"] = (ChangeCategory.ServerConfiguration, ChangeSeverity.Info, "0", "1"),
            ["recovery_model_desc"] = (ChangeCategory.DatabaseOption, ChangeSeverity.Critical, "FULL", "SIMPLE"),
            ["InventoryDb"] = (ChangeCategory.DatabaseLifecycle, ChangeSeverity.Critical, "Present", "Absent"),
            ["Orders"] = (ChangeCategory.SchemaObject, ChangeSeverity.Notable, null, "Tabelle"),
        }, events.ToDictionary(e => e.ObjectName, e => (e.Category, e.Severity, e.OldValue, e.NewValue)));
        // The trace event keeps its ChangeType, login and source; the other five come from
        // comparisons with the baselines.
        var orders = events.Single(e => e.ObjectName == "Orders");
        Assert.Equal(("Deleted", "CONTOSO\\jdoe", "DefaultTrace"), (orders.ChangeType, orders.LoginName, orders.Source));

        // Nothing changed since: the trace event comes back but is already stored.
        await HarvestAsync(client, serverId);
        Assert.Equal("0 neue Änderung(en) erfasst.", await StatusAsync(client, serverId));
        // One audit row per harvest, in Id order. The three rows match the counts 0, 6 and 0
        // reported above.
        var audit = await _app.WithStoreAsync(db => db.AuditLog.Where(a => a.Action == "ChangeTracking.Harvest" && a.Target == serverId).OrderBy(a => a.Id).Select(a => a.Details).ToListAsync());
        Assert.Equal(["0 neue Änderung(en)", "6 neue Änderung(en)", "0 neue Änderung(en)"], audit);
    }

    [Fact]
    public async Task Harvest_is_for_admins_and_records_an_unreachable_server_and_a_missing_default_trace()
    {
        // No sys.traces table is written, so this server has no default trace to read.
        using var standIn = StandIn.Empty();
        standIn.Write("sys.configurations", ConfigurationsHeader, "max degree of parallelism\t8");
        var noTrace = await AddServerAsync("changes no trace", NoPooling(standIn));
        // Port 1 with a 2 s timeout makes the connection fail quickly.
        var unreachable = await AddServerAsync("changes unreachable", "Server=127.0.0.1,1;User ID=x;Password=y;Encrypt=False;Connect Timeout=2");

        // Users are created through UserManager in a scope of their own, because UserManager
        // depends on the scoped store.
        using (var scope = _app.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            var viewer = new ApplicationUser { UserName = "changes-viewer@localhost", Email = "changes-viewer@localhost" };
            await users.CreateAsync(viewer, "viewer-pass1!");
            await users.AddToRoleAsync(viewer, ApplicationRoles.Viewer);
        }
        var viewerClient = _app.Client();
        await AppFactory.SignInAsync(viewerClient, "changes-viewer@localhost", "viewer-pass1!");
        // The viewer's post is redirected to AccessDenied, and no harvest state row is created for
        // the server.
        var refused = await HarvestAsync(viewerClient, noTrace);
        Assert.Contains("AccessDenied", refused.Headers.Location?.ToString());
        Assert.Null(await _app.WithStoreAsync(db => db.ChangeHarvestStates.FindAsync(noTrace).AsTask()));

        var client = await _app.AdminClientAsync();
        // An empty server id is answered with the "no server selected" status (Kein Server
        // ausgewählt).
        await HarvestAsync(client, "");
        Assert.Equal("Kein Server ausgewählt.", WebUtility.HtmlDecode(StatusLine().Match(await client.GetStringAsync("/Changes")).Groups[1].Value));

        await HarvestAsync(client, noTrace);
        var state = await _app.WithStoreAsync(db => db.ChangeHarvestStates.SingleAsync(s => s.ServerId == noTrace));
        // A missing default trace is recorded as a flag, not as an error, and the harvest still
        // counts as successful.
        Assert.True(state.DefaultTraceUnavailable);
        Assert.Null(state.LastError);
        Assert.NotNull(state.LastSuccessAt);
        // The first harvest found no user database; one created since is reported.
        standIn.Write("sys.databases", DatabasesHeader, "SalesDb\tFULL");
        await HarvestAsync(client, noTrace);
        // Exactly one event for this server: SalesDb recorded as Created.
        Assert.Equal("SalesDb Created", await _app.WithStoreAsync(db => db.ServerChangeEvents.Where(e => e.ServerId == noTrace).Select(e => e.ObjectName + " " + e.ChangeType).SingleAsync()));

        await HarvestAsync(client, unreachable);
        state = await _app.WithStoreAsync(db => db.ChangeHarvestStates.SingleAsync(s => s.ServerId == unreachable));
        // A failed harvest leaves LastSuccessAt null and stores the error text.
        Assert.Null(state.LastSuccessAt);
        Assert.NotNull(state.LastError);
        // The stored error is shown on the Changes page for that server.
        Assert.Contains(state.LastError!, WebUtility.HtmlDecode(await client.GetStringAsync("/Changes?serverId=" + unreachable)));
    }

    [Fact]
    public async Task Changes_page_filters_pages_and_serves_chart_annotations()
    {
        // The connection string is never used, because this test only reads events it writes
        // itself.
        var serverId = await AddServerAsync("changes filters", "Server=none");
        var otherId = await AddServerAsync("changes other", "Server=none");
        // Taking now once makes every event age exact relative to it.
        var now = DateTime.UtcNow;
        // Fingerprint reuses the object name, which keeps each inserted event distinct.
        ServerChangeEvent Event(string server, ChangeCategory category, ChangeSeverity severity, string objectName, TimeSpan ago, string? login = null) => new()
        {
            ServerId = server, Category = category, Severity = severity, ObjectName = objectName, OccurredAt = now - ago,
            DetectedAt = now, ChangeType = "ValueChanged", Source = "ConfigDiff", Fingerprint = objectName, LoginName = login,
        };
        await _app.WithStoreAsync(db =>
        {
            // Fixed events: three within hours, one 10 days old, and one on another server that
            // must never appear.
            db.ServerChangeEvents.AddRange(
                Event(serverId, ChangeCategory.ServerConfiguration, ChangeSeverity.Critical, "max degree of parallelism", TimeSpan.FromHours(1)),
                Event(serverId, ChangeCategory.ServerConfiguration, ChangeSeverity.Info, "clr enabled", TimeSpan.FromHours(2)),
                Event(serverId, ChangeCategory.SchemaObject, ChangeSeverity.Notable, "Orders", TimeSpan.FromHours(3), "CONTOSO\\jdoe"),
                Event(serverId, ChangeCategory.DatabaseOption, ChangeSeverity.Critical, "recovery_model_desc", TimeSpan.FromDays(10)),
                Event(otherId, ChangeCategory.ServerConfiguration, ChangeSeverity.Critical, "other server setting", TimeSpan.FromHours(1)));
            // 50 Info events aged one day plus i minutes, so tmp_01 is the newest and tmp_50 the
            // oldest of them.
            db.ServerChangeEvents.AddRange(Enumerable.Range(1, 50).Select(i =>
                Event(serverId, ChangeCategory.SchemaObject, ChangeSeverity.Info, $"tmp_{i:00}", TimeSpan.FromDays(1) + TimeSpan.FromMinutes(i))));
            return db.SaveChangesAsync();
        });
        var client = await _app.AdminClientAsync();
        // Matches only after <tbody> so header and filter markup is skipped. Returns the decoded
        // sixth cell of each row, in page order.
        async Task<List<string>> ObjectsAsync(string query)
        {
            var html = await client.GetStringAsync($"/Changes?serverId={serverId}&{query}");
            return ObjectCell().Matches(html[html.IndexOf("<tbody>")..]).Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();
        }

        // minSeverity=1 drops Info, so clr enabled is excluded and only the Critical configuration
        // change remains.
        Assert.Equal(["max degree of parallelism"], await ObjectsAsync("categories=ServerConfiguration&minSeverity=1"));
        // The search term matches the login of the Orders event.
        Assert.Equal(["Orders"], await ObjectsAsync("search=jdoe"));
        // The 10-day-old event lies outside the default window and only shows with days=30.
        Assert.Empty(await ObjectsAsync("categories=DatabaseOption"));
        Assert.Equal(["recovery_model_desc"], await ObjectsAsync("categories=DatabaseOption&days=30"));
        // 53 changes in the last 7 days: the second page holds the three oldest.
        Assert.Equal(["tmp_48", "tmp_49", "tmp_50"], await ObjectsAsync("page=2"));

        // The round-trip "o" format keeps the window bounds exact.
        var window = $"fromUtc={now.AddDays(-7):o}&toUtc={now:o}";
        // Annotations include only Critical (2) and Notable (1) events of this server within the
        // window. That excludes clr enabled and the Info tmp rows, the 10-day-old event and the
        // other server.
        var annotations = JsonDocument.Parse(await client.GetStringAsync($"/Changes?handler=Annotations&serverId={serverId}&{window}")).RootElement;
        Assert.Equal([("max degree of parallelism", 2), ("Orders", 1)],
            annotations.EnumerateArray().Select(a => (a.GetProperty("objectName").GetString(), a.GetProperty("severity").GetInt32())));
        // No server selected returns an empty JSON array.
        Assert.Equal("[]", await client.GetStringAsync($"/Changes?handler=Annotations&serverId=&{window}"));
    }

    /// <summary>
    /// A table row with six cells, where the third wraps a span; group 1 is the sixth cell's text.
    /// </summary>
    [GeneratedRegex("<tr>\\s*<td[^>]*>[^<]*</td>\\s*<td>[^<]*</td>\\s*<td>\\s*<span[^>]*>[^<]*</span>\\s*</td>\\s*<td>[^<]*</td>\\s*<td>[^<]*</td>\\s*<td>([^<]*)</td>")]
    private static partial Regex ObjectCell();

    /// <summary>
    /// Session counters are cumulative per session; the capture turns them into per-login deltas.
    /// </summary>
    private const string SessionsHeader = "session_id:smallint\tlogin_time:datetime\tlogin_name:nvarchar(128)\thost_name:nvarchar(128)\tprogram_name:nvarchar(128)\tstatus:nvarchar(30)\trow_count:bigint\tlogical_reads:bigint\tcpu_time:int";

    [Fact]
    public async Task Capture_stores_login_deltas_and_an_anomaly_against_the_baseline_which_the_page_lists_and_acknowledges()
    {
        using var standIn = StandIn.Empty();
        // Both login times are in the past, in the same invariant format as the other timestamps;
        // the second is used for the session that appears later.
        var loginTime = DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var laterLogin = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        standIn.Write("sys.dm_exec_sessions", SessionsHeader,
            $"51\t{loginTime}\tetl_user\tHOST-A\tetl.exe\trunning\t1000\t5000\t100",
            $"52\t{loginTime}\tapp_user\tAPP-1\tapp.exe\tsleeping\t300\t900\t10",
            $"53\t{loginTime}\tmonitor\tMON\tmonitor\trunning\t5\t5\t5");
        // The monitor login, session 53, is excluded by the fixture's ExcludedLogins setting.
        var serverId = await AddServerAsync("login activity", NoPooling(standIn));
        // The scope must outlive the capture, so it is disposed in the continuation. t.Result
        // rethrows a failed capture, wrapped in an AggregateException.
        Task<int> CaptureAsync()
        {
            var scope = _app.Services.CreateScope();
            return scope.ServiceProvider.GetRequiredService<ILoginActivityService>().CaptureAsync(serverId, NoPooling(standIn))
                .ContinueWith(t => { scope.Dispose(); return t.Result; });
        }

        // The first capture only keeps the counters.
        Assert.Equal(0, await CaptureAsync());

        // DayOfWeek and Hour come from local time, since baselines are keyed by local day and
        // hour.
        var local = DateTime.Now;
        await _app.WithStoreAsync(db =>
        {
            // Covers now and two minutes later; DistinctBy leaves one row unless the capture
            // crosses into the next hour. The baseline is 1000 ± 100 rows over 30 samples.
            foreach (var at in new[] { local, local.AddMinutes(2) }.DistinctBy(t => (t.DayOfWeek, t.Hour)))
                db.LoginActivityBaselines.Add(new LoginActivityBaseline
                {
                    ServerId = serverId, LoginName = "etl_user", DayOfWeek = (int)at.DayOfWeek, Hour = at.Hour,
                    AvgRowsReturned = 1000, StdDevRowsReturned = 100, SampleCount = 30, LastUpdated = DateTime.UtcNow,
                });
            return db.SaveChangesAsync();
        });
        // etl_user's session grows and a second one opens from another host; app_user's counters were reset.
        standIn.Write("sys.dm_exec_sessions", SessionsHeader,
            $"51\t{loginTime}\tetl_user\tHOST-A\tetl.exe\trunning\t201000\t905000\t1100",
            $"54\t{laterLogin}\tetl_user\tHOST-B\tsqlcmd\tsleeping\t30000\t100\t50",
            $"52\t{loginTime}\tapp_user\tAPP-1\tapp.exe\tsleeping\t120\t400\t5",
            $"53\t{loginTime}\tmonitor\tMON\tmonitor\trunning\t900000\t5\t5");

        // Two snapshots: etl_user and app_user. The monitor login is skipped even though its rows
        // jump by 900000.
        Assert.Equal(2, await CaptureAsync());
        var snapshots = await _app.WithStoreAsync(db => db.LoginActivitySnapshots.Where(s => s.ServerId == serverId).ToDictionaryAsync(s => s.LoginName));
        Assert.Equal(["app_user", "etl_user"], snapshots.Keys.Order());
        // etl_user rows = (201000 − 1000) + 30000 = 230000 and reads = (905000 − 5000) + 100 =
        // 900100. CPU = (1100 − 100) + 50 = 1050. Session 54 is new, so its whole counters count,
        // and only 51 is running.
        var etl = snapshots["etl_user"];
        Assert.Equal((2, 1, 230000L, 900100L, 1050L, 2, 2, "HOST-A", "etl.exe"),
            (etl.Sessions, etl.ActiveRequests, etl.RowsReturned, etl.LogicalReads, etl.CpuMs, etl.DistinctHosts, etl.DistinctPrograms, etl.TopHost, etl.TopProgram));
        // app_user's counters dropped below the previous capture (120 < 300), so the current
        // values are taken whole as the delta.
        Assert.Equal((120L, 400L, 5L), (snapshots["app_user"].RowsReturned, snapshots["app_user"].LogicalReads, snapshots["app_user"].CpuMs));

        var anomaly = await _app.WithStoreAsync(db => db.LoginAnomalies.SingleAsync(a => a.ServerId == serverId));
        // Sigma = (230000 − 1000) / 100 = 2290 standard deviations above the baseline mean, which
        // is rated High.
        Assert.Equal(("etl_user", LoginAnomalyLevel.High, 230000d, 1000d, 2290d), (anomaly.LoginName, anomaly.Level, anomaly.ObservedRows, anomaly.ExpectedRows, anomaly.Sigma));
        // The anomaly also raises an active alert under a LoginAnomaly rule for this server.
        Assert.True(await _app.WithStoreAsync(db => db.ActiveAlerts.AnyAsync(a => a.ServerId == serverId && a.AlertRule.MetricType == MetricType.LoginAnomaly)));

        var client = await _app.AdminClientAsync();
        // The page HTML is kept for its antiforgery token, which the acknowledge posts need.
        var page = await client.GetStringAsync("/login-activity?SelectedServerId=" + serverId);
        var listed = JsonDocument.Parse(await client.GetStringAsync($"/login-activity?handler=Anomalies&selectedServerId={serverId}")).RootElement.GetProperty("anomalies")[0];
        Assert.Equal((anomaly.Id, "etl_user", "High", 230000d), (listed.GetProperty("id").GetInt64(), listed.GetProperty("login").GetString(), listed.GetProperty("level").GetString(), listed.GetProperty("observed").GetDouble()));
        var activity = JsonDocument.Parse(await client.GetStringAsync($"/login-activity?handler=Activity&selectedServerId={serverId}")).RootElement;
        Assert.True(activity.GetProperty("collected").GetBoolean());
        // Every baseline row counts as ready here, so both totals are equal.
        Assert.Equal(activity.GetProperty("baselineTotal").GetInt32(), activity.GetProperty("baselineReady").GetInt32());
        // Logins are listed with etl_user first, carrying its 230000-row delta.
        Assert.Equal(("etl_user", 230000L), (activity.GetProperty("logins")[0].GetProperty("login").GetString(), activity.GetProperty("logins")[0].GetProperty("rowsReturned").GetInt64()));

        // JSON posts carry the token in the X-CSRF-TOKEN header instead of a form field.
        async Task<JsonElement> AcknowledgeAsync(long id)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/login-activity?handler=Acknowledge") { Content = JsonContent.Create(new { id }) };
            request.Headers.Add("X-CSRF-TOKEN", PageToken().Match(page).Groups[1].Value);
            return JsonDocument.Parse(await (await client.SendAsync(request)).Content.ReadAsStringAsync()).RootElement;
        }
        Assert.True((await AcknowledgeAsync(anomaly.Id)).GetProperty("success").GetBoolean());
        // An unknown id returns a JSON error "Not found" rather than success.
        Assert.Equal("Not found", (await AcknowledgeAsync(-1)).GetProperty("error").GetString());
        anomaly = await _app.WithStoreAsync(db => db.LoginAnomalies.SingleAsync(a => a.Id == anomaly.Id));
        // The acknowledgement records the signed-in user and a time.
        Assert.Equal(AppFactory.AdminUser, anomaly.AcknowledgedBy);
        Assert.NotNull(anomaly.AcknowledgedAt);
        // SingleAsync also proves exactly one acknowledgement was audited.
        var audit = await _app.WithStoreAsync(db => db.AuditLog.SingleAsync(a => a.Action == "LoginAnomaly.Acknowledged"));
        Assert.Equal(("etl_user", AppFactory.AdminUser), (audit.Target, audit.UserName));
    }

    /// <summary>
    /// Reads the token the page assigns to a script variable, not to a hidden form field.
    /// </summary>
    [GeneratedRegex("__antiforgeryToken = '([^']+)'")]
    private static partial Regex PageToken();
}
