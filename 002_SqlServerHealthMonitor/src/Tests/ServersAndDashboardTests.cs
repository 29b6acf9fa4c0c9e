/*
 * Drives the running app through HTTP and its store to check server creation, connection tests, a
 * poll pass turning readings into dashboard cards, history and alerts, trend projection, retention
 * cleanup and server deletion. The class fixture builds one App for the whole class and swaps the
 * live monitoring service for FakeMonitoring, so polls get readings whose outcome depends only on
 * the connection string. All tests share one store, so they look rows up by the Id AddServerAsync
 * returns or by a unique name rather than by counts over a table. Background services are started
 * by hand, watched with a 20 second polling loop, then stopped.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>Servers, the live poll, the dashboard and trends, through the app as it runs.</summary>
public class ServersAndDashboardTests : IClassFixture<ServersAndDashboardTests.App>
{
    /// <summary>The app with the live reads answered by <see cref="FakeMonitoring"/>.</summary>
    public sealed class App() : AppFactory(services => services.AddScoped<ISqlServerMonitoringService, FakeMonitoring>());

    /// <summary>Answers "up" connection strings with a fixed reading and refuses every other.</summary>
    private sealed class FakeMonitoring : HealthReadingFake
    {
        /// <summary>
        /// Any connection string containing "up" gets the reading; that covers "Server=up" and
        /// "Server=up orphan", and also "Server=cleanup". Every other string throws from the call
        /// itself rather than through a faulted task. The 900 ms wait outweighs the 100 ms one,
        /// which is why the poll test expects PAGEIOLATCH_SH as the dominant wait.
        /// </summary>
        public override Task<DatabaseHealthMetrics> GetHealthMetricsAsync(string connectionString, bool includeSlowQueries = true, bool includeFragmentation = false) =>
            connectionString.Contains("up")
                ? Task.FromResult(new DatabaseHealthMetrics
                {
                    CpuUsagePercent = 42, MemoryUsageMB = 2048, ActiveConnections = 7,
                    WaitStats = { new WaitStatistic { WaitType = "PAGEIOLATCH_SH", WaitTimeMs = 900 }, new WaitStatistic { WaitType = "LCK_M_X", WaitTimeMs = 100 } },
                })
                : throw new InvalidOperationException("server does not answer");
    }

    private readonly App _app;

    public ServersAndDashboardTests(App app) => _app = app;

    /// <summary>
    /// Inserts a server straight into the store, starting Offline, and returns the Id the saved row
    /// carries, so each test can find its own server among those other tests left behind.
    /// </summary>
    private Task<string> AddServerAsync(string name, string connectionString) => _app.WithStoreAsync(async db =>
    {
        var server = new SqlServerInstance { Name = name, ConnectionString = connectionString, Status = ServerStatus.Offline };
        db.SqlServerInstances.Add(server);
        await db.SaveChangesAsync();
        return server.Id;
    });

    [Fact]
    public async Task Create_page_stores_the_server()
    {
        var client = await _app.AdminClientAsync();
        var response = await AppFactory.PostFormAsync(client, "/servers/create", new()
        {
            ["Server.Name"] = "Sales primary",
            ["Server.ConnectionString"] = "Server=127.0.0.1,14330;User ID=monitor;Password=x;Encrypt=False",
            ["Server.Environment"] = "Production",
            ["Server.IsEnabled"] = "true",
        });

        // The redirect answer shows the page accepted the form before the store is read.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var stored = await _app.WithStoreAsync(db => db.SqlServerInstances.SingleAsync(s => s.Name == "Sales primary"));
        Assert.Equal(EnvironmentType.Production, stored.Environment);
        // Description was not posted, and the stored value is expected to be an empty string, not
        // null.
        Assert.Equal("", stored.Description);
        // Read through the context, the connection string comes back exactly as posted.
        Assert.Equal("Server=127.0.0.1,14330;User ID=monitor;Password=x;Encrypt=False", stored.ConnectionString);
        // At rest the connection string is encrypted.
        var atRest = await _app.WithStoreAsync(db => db.Database.SqlQuery<string>($"SELECT ConnectionString AS Value FROM SqlServerInstances WHERE Id = {stored.Id}").SingleAsync());
        // atRest came from a raw SQL read that skips the context's conversion, so it holds the
        // stored form, which must begin with the enc:v2: prefix even though the context returned
        // plain text.
        Assert.StartsWith("enc:v2:", atRest);
        Assert.Contains("Sales primary", await client.GetStringAsync("/servers"));
        // SingleAsync expects exactly one ServerCreated row in the shared store, made by the
        // signed-in admin against the server's name.
        var audit = await _app.WithStoreAsync(db => db.AuditLog.SingleAsync(a => a.Action == "ServerCreated"));
        Assert.Equal((AppFactory.AdminUser, "Sales primary", true), (audit.UserName, audit.Target, audit.Success));
    }

    [Fact]
    public async Task Connection_test_reports_failure_for_a_server_that_does_not_answer()
    {
        var client = await _app.AdminClientAsync();
        // Port 1 with Connect Timeout=3 keeps the failing attempt within a few seconds.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/servers/create?handler=TestConnection")
        {
            Content = JsonContent.Create(new { connectionString = "Server=127.0.0.1,1;User ID=x;Password=y;Encrypt=False;Connect Timeout=3" }),
        };
        // The TestConnection handler takes a JSON body, so the antiforgery token goes in the
        // X-CSRF-TOKEN header, taken from the create page.
        request.Headers.Add("X-CSRF-TOKEN", await AppFactory.TokenAsync(client, "/servers/create"));

        var result = JsonDocument.Parse(await (await client.SendAsync(request)).Content.ReadAsStringAsync()).RootElement;

        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.NotEmpty(result.GetProperty("message").GetString()!);
    }

    [Fact]
    public async Task Poll_turns_readings_into_dashboard_cards_history_and_an_unreachable_alert()
    {
        // "down" and "down too" contain no "up", so the fake throws for both.
        var up = await AddServerAsync("poll up", "Server=up");
        var down = await AddServerAsync("poll down", "Server=down");
        var downToo = await AddServerAsync("poll down too", "Server=down too");

        // One refresh pass, run in its own scope because the service is resolved from a scope.
        using (var scope = _app.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IMultiServerService>().RefreshAllServerStatusAsync();

        var snapshot = JsonDocument.Parse(await _app.Client().GetStringAsync("/Dashboard?handler=Snapshot")).RootElement;
        // The snapshot lists every server in the shared store, so cards are keyed by serverId.
        var cards = snapshot.GetProperty("servers").EnumerateArray().ToDictionary(c => c.GetProperty("serverId").GetString()!);
        Assert.Equal("Online", cards[up].GetProperty("status").GetString());
        Assert.Equal(42, cards[up].GetProperty("cpuUsagePercent").GetDouble());
        Assert.Equal("PAGEIOLATCH_SH", cards[up].GetProperty("dominantWaitType").GetString());
        // With PAGEIOLATCH_SH at 900 ms as the largest wait, its category is expected to be "IO".
        Assert.Equal("IO", cards[up].GetProperty("dominantWaitCategory").GetString());
        Assert.Equal("Offline", cards[down].GetProperty("status").GetString());
        // The fake's exception message becomes the card's collection error.
        Assert.Equal("server does not answer", cards[down].GetProperty("collectionError").GetString());

        var history = await _app.WithStoreAsync(db => db.PerformanceHistories.Where(h => h.ServerId == up).ToListAsync());
        // One pass writes exactly one history row for the reachable server, carrying the fake's
        // 42.
        Assert.Equal(42, Assert.Single(history).CpuUsagePercent);
        Assert.Equal(ServerStatus.Offline, await _app.WithStoreAsync(db => db.SqlServerInstances.Where(s => s.Id == down).Select(s => s.Status).SingleAsync()));
        // Each unreachable server gets its own alert rule and alert.
        foreach (var id in new[] { down, downToo })
            Assert.True(await _app.WithStoreAsync(db => db.ActiveAlerts.AnyAsync(a => a.ServerId == id && a.AlertRule.MetricType == MetricType.ServerUnreachable)));
    }

    [Fact]
    public async Task Poll_pass_resolves_the_alert_of_a_disabled_rule()
    {
        // The "up" in the string keeps the server reachable, so the poll has a reading for it.
        var id = await AddServerAsync("orphan", "Server=up orphan");
        var alertId = await _app.WithStoreAsync(async db =>
        {
            // The rule is stored disabled, so the poll pass has an alert whose rule no longer
            // fires.
            var alert = new AlertInstance { ServerId = id, IsActive = true, TriggeredAt = DateTime.UtcNow, AlertRule = new AlertRule { RuleName = "switched off", IsEnabled = false } };
            db.AlertInstances.Add(alert);
            await db.SaveChangesAsync();
            return alert.Id;
        });

        // Built outside the host so the test decides when the service starts and stops.
        var poll = ActivatorUtilities.CreateInstance<LiveMonitoringBackgroundService>(_app.Services);
        await poll.StartAsync(CancellationToken.None);
        // Checks every 100 ms, for up to 20 seconds, until the alert leaves ActiveAlerts; the
        // service is stopped either way.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (await _app.WithStoreAsync(db => db.ActiveAlerts.AnyAsync(a => a.Id == alertId)) && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        await poll.StopAsync(CancellationToken.None);

        // The row still exists with ResolvedAt set, so the pass resolved the alert rather than
        // deleting it.
        Assert.NotNull(await _app.WithStoreAsync(db => db.AlertInstances.Where(a => a.Id == alertId).Select(a => a.ResolvedAt).SingleAsync()));
    }

    [Fact]
    public async Task Trends_project_stored_history_forward()
    {
        var id = await AddServerAsync("trend", "Server=trend");
        await _app.WithStoreAsync(async db =>
        {
            // CPU climbs two points a day for ten days.
            for (var day = 10; day >= 1; day--)
                db.PerformanceHistories.Add(new PerformanceHistory
                {
                    ServerId = id, Timestamp = DateTime.UtcNow.Date.AddDays(-day).AddHours(12),
                    CpuUsagePercent = 50 - 2 * day, MemoryUsageMB = 4096, TopWaitType = "", DatabaseName = "",
                });
            return await db.SaveChangesAsync();
        });

        var client = await _app.AdminClientAsync();
        // historyDays=30 takes in all ten rows; projectionDays=10 is how far ahead the value is
        // projected.
        var json = JsonDocument.Parse(await client.GetStringAsync($"/performance/trends?handler=Projections&selectedServerId={id}&historyDays=30&projectionDays=10")).RootElement;

        var cpu = json.GetProperty("projections").EnumerateArray().Single(p => p.GetProperty("metricName").GetString() == "CpuUsagePercent");
        // CPU is 50 - 2·day at day offsets -10..-1 (30 up to 48), a straight line with slope 2 per
        // day.
        Assert.Equal(2, cpu.GetProperty("dailyChangeRate").GetDouble(), 3);
        Assert.Equal("Rising", cpu.GetProperty("trend").GetString());
        // Extending that line gives 50 at today's noon and 50 + 2·10 = 70 ten days on.
        Assert.Equal(70, cpu.GetProperty("projectedValue").GetDouble(), 3);
    }

    [Fact]
    public async Task Cleanup_pass_drops_history_past_its_retention_and_keeps_the_rest()
    {
        var id = await AddServerAsync("cleanup", "Server=cleanup");
        await _app.WithStoreAsync(db =>
        {
            // One row in each of the four history tables 40 days old, past the 30-day retention,
            // and one 2 days old.
            foreach (var age in new[] { 40, 2 })
            {
                var at = DateTime.UtcNow.AddDays(-age);
                db.PerformanceHistories.Add(new PerformanceHistory { ServerId = id, Timestamp = at, TopWaitType = "", DatabaseName = "" });
                db.BlockingHistories.Add(new BlockingHistory { ServerId = id, Timestamp = at });
                db.DeadlockHistories.Add(new DeadlockHistory { ServerId = id, Timestamp = at });
                db.TempDbUsageHistories.Add(new TempDbUsageHistory { ServerId = id, Timestamp = at });
            }
            return db.SaveChangesAsync();
        });

        // The service runs its first pass as soon as it starts (retention: 30 days of history).
        var cleanup = ActivatorUtilities.CreateInstance<DataCleanupService>(_app.Services);
        // StartAsync returns once the service has started, while its first pass runs on, hence the
        // wait below.
        await cleanup.StartAsync(CancellationToken.None);
        var deadline = DateTime.UtcNow.AddSeconds(20);
        // The deadlock count dropping to 1 is taken as the sign the pass has run, again bounded by
        // 20 seconds.
        while (await _app.WithStoreAsync(db => db.DeadlockHistories.CountAsync(d => d.ServerId == id)) > 1 && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        await cleanup.StopAsync(CancellationToken.None);

        var left = await _app.WithStoreAsync(async db => new[]
        {
            await db.PerformanceHistories.CountAsync(h => h.ServerId == id),
            await db.BlockingHistories.CountAsync(h => h.ServerId == id),
            await db.DeadlockHistories.CountAsync(h => h.ServerId == id),
            await db.TempDbUsageHistories.CountAsync(h => h.ServerId == id),
        });
        // Each table keeps just the 2-day-old row.
        Assert.Equal(new[] { 1, 1, 1, 1 }, left);
    }

    [Fact]
    public async Task Deleting_a_server_on_its_edit_page_removes_it_with_its_history()
    {
        var id = await AddServerAsync("to delete", "Server=gone");
        await _app.WithStoreAsync(db =>
        {
            db.PerformanceHistories.Add(new PerformanceHistory { ServerId = id, Timestamp = DateTime.UtcNow, TopWaitType = "", DatabaseName = "" });
            db.ErrorLogEvents.Add(new ErrorLogEvent { ServerId = id, Message = "m", ProcessInfo = "p" });
            // The regression is stored through its run and also carries the server's Id, which the
            // count below filters on.
            db.QueryStoreCollectionRuns.Add(new QueryStoreCollectionRun { ServerId = id, Regressions = { new QueryStoreRegression { ServerId = id, DatabaseName = "SalesDb" } } });
            db.LicenseAssessments.Add(new LicenseAssessment { ServerId = id, Currency = "EUR" });
            return db.SaveChangesAsync();
        });
        var client = await _app.AdminClientAsync();

        // An empty form posted to the Delete handler, with the antiforgery token read from the
        // edit page the button sits on.
        var response = await AppFactory.PostFormAsync(client, $"/servers/edit/{id}?handler=Delete", new(), formPage: $"/servers/edit/{id}");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var left = await _app.WithStoreAsync(async db => new[]
        {
            await db.SqlServerInstances.CountAsync(s => s.Id == id),
            await db.PerformanceHistories.CountAsync(h => h.ServerId == id),
            await db.ErrorLogEvents.CountAsync(e => e.ServerId == id),
            await db.QueryStoreRegressions.CountAsync(r => r.ServerId == id),
            await db.LicenseAssessments.CountAsync(a => a.ServerId == id),
        });
        // The server and its rows in each of the four checked tables are all gone.
        Assert.All(left, count => Assert.Equal(0, count));
        Assert.True(await _app.WithStoreAsync(db => db.AuditLog.AnyAsync(a => a.Action == "ServerDeleted")));
    }
}
