/*
 * Drives the running app over HTTP against the StandIn server: each test adds its own server rows,
 * signs in as admin, then reads or posts the blocking, deadlock and agent-job pages. Each test
 * checks both the rendered HTML and the rows the app wrote to its store. All tests share one
 * StandInApp through IClassFixture, so servers and history rows from earlier tests stay in the
 * store. For that reason every query filters by the server ids the test itself created. DownServer
 * gives the tests a connection that fails fast, so they can check the paths that handle failures.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>Blocking, deadlocks and agent jobs through the app as it runs, against the stand-in.</summary>
public class BlockingTests : IClassFixture<StandInApp>
{
    /// <summary>A port nothing listens on: the connection is refused at once.</summary>
    private const string DownServer = "Server=127.0.0.1,1;User ID=monitor;Password=x;Encrypt=False;Connect Timeout=3";

    /// <summary>
    /// One fixture instance, and with it one store and one StandIn, is shared by every test in this
    /// class.
    /// </summary>
    private readonly StandInApp _app;

    /// <summary>
    /// xUnit passes the shared StandInApp here for each test instance.
    /// </summary>
    public BlockingTests(StandInApp app) => _app = app;

    /// <summary>
    /// Each call uses a scope of its own through WithStoreAsync. The returned Id is read after
    /// SaveChangesAsync, so it holds the value the store assigned. A null connection string selects
    /// the StandIn server.
    /// </summary>
    private Task<string> AddServerAsync(string name, string? connectionString = null, bool enabled = true) => _app.WithStoreAsync(async db =>
    {
        var server = new SqlServerInstance { Name = name, ConnectionString = connectionString ?? _app.StandIn.ConnectionString, IsEnabled = enabled };
        db.SqlServerInstances.Add(server);
        await db.SaveChangesAsync();
        return server.Id;
    });

    /// <summary>
    /// Regex.Escape makes quotes, dots and brackets in the text match literally, so the result is a
    /// plain count of substring occurrences.
    /// </summary>
    private static int Count(string html, string text) => Regex.Matches(html, Regex.Escape(text)).Count;

    /// <summary>
    /// The name states the expected behaviour; the first collection is expected to store two
    /// deadlock graphs.
    /// </summary>
    [Fact]
    public async Task Deadlock_collection_parses_and_stores_the_graphs_the_page_lists()
    {
        var id = await AddServerAsync("Deadlocks");
        var client = await _app.AdminClientAsync();
        var page = $"/blocking/deadlocks?SelectedServerId={id}";

        // The handler URL is the post target, but the antiforgery token is read from the deadlocks
        // page itself. That is why the page is passed as formPage.
        var response = await AppFactory.PostFormAsync(client, "/blocking/deadlocks?handler=Collect", new() { ["serverId"] = id }, page);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains($"SelectedServerId={id}", response.Headers.Location!.ToString());
        // A second collection finds no event newer than the stored ones.
        await AppFactory.PostFormAsync(client, "/blocking/deadlocks?handler=Collect", new() { ["serverId"] = id }, page);

        // Ordered newest first, so stored[0] is the latest event. A count of 2 after two
        // collections means the second collection added nothing.
        var stored = await _app.WithStoreAsync(db => db.DeadlockHistories.Where(d => d.ServerId == id).OrderByDescending(d => d.Timestamp).ToListAsync());
        Assert.Equal(2, stored.Count);
        var newest = stored[0];
        // The victim is named in the event's victim-list.
        Assert.Equal((71, 2, "InventoryDb", "InventoryDb.dbo.StockLevels, InventoryDb.dbo.Products"),
            (newest.VictimSpid, newest.ProcessCount, newest.DatabaseNames, newest.WaitResources));
        // DeadlockGraphJson holds a serialized graph with nodes and edges arrays, which the page
        // renders.
        var graph = JsonDocument.Parse(newest.DeadlockGraphJson).RootElement;
        // Nodes that lack isVictim count as non-victims. Assert.Single then requires exactly one
        // victim node.
        var victims = graph.GetProperty("nodes").EnumerateArray().Where(n => n.TryGetProperty("isVictim", out var v) && v.GetBoolean()).ToList();
        Assert.Equal("SPID 71", Assert.Single(victims).GetProperty("label").GetString());
        // The sequence is compared in order, so the edges must be stored in exactly this
        // holds/requests order.
        Assert.Equal(["holds", "requests", "holds", "requests"], graph.GetProperty("edges").EnumerateArray().Select(e => e.GetProperty("type").GetString()));

        // hours=168 asks for a seven-day listing window, so both stored graphs should be rendered.
        var html = await client.GetStringAsync(page + "&hours=168");
        Assert.Contains($"<option value=\"{id}\" selected=\"selected\">", html);
        // Each rendered graph has one element whose id starts with deadlock-graph-, so 2 here
        // matches the two stored rows.
        Assert.Equal(2, Count(html, "id=\"deadlock-graph-"));
        Assert.Contains("SPID 71", html);
    }

    [Fact]
    public async Task Blocking_chains_come_from_the_waiting_tasks_and_a_collector_pass_stores_them()
    {
        // Three servers cover the skip and failure cases: one unreachable, one live, and one
        // disabled.
        var down = await AddServerAsync("Blocking down", DownServer);
        var id = await AddServerAsync("Blocking up");
        var off = await AddServerAsync("Blocking off", enabled: false);
        var client = await _app.AdminClientAsync();

        // Head 58 waits itself (WRITELOG); head 85 sleeps with an open transaction, so it is read
        // from its connection, and 83 waits behind 81, which waits behind 85. The parallel task of
        // 66 waiting on its own session and tasks waiting on no session make no chain.
        var html = await client.GetStringAsync($"/blocking/current?SelectedServerId={id}");
        // The captured SPIDs must appear in this exact order, one heading per chain head.
        Assert.Equal(["58", "85", "71"], Regex.Matches(html, @"SPID (\d+)</strong>").Select(m => m.Groups[1].Value));
        Assert.Contains(@"CONTOSO\mmeyer", html);
        // Checks that session 66's wait on itself produced no table row.
        Assert.DoesNotContain("<td>66</td>", html);

        // The pass goes on after the server that does not answer, skips the disabled one and
        // stores the chains that waited at least 5 s, together with the new deadlocks.
        var collector = _app.Services.GetServices<IHostedService>().OfType<BlockingMonitoringBackgroundService>().Single();
        // Blocking monitoring is disabled in the fixture settings, so no timed pass runs. The test
        // calls one pass directly and awaits it.
        await collector.CollectAsync();

        // The query includes the down and disabled servers so the assertion also proves they
        // received no rows. Ordering by HeadBlockerSpid fixes the row order at 58, then 85.
        var rows = await _app.WithStoreAsync(db => db.BlockingHistories.Where(b => b.ServerId == id || b.ServerId == down || b.ServerId == off).OrderBy(b => b.HeadBlockerSpid).ToListAsync());
        // BlockedSpids is stored as one comma-separated string in ascending order, and
        // BlockedSessionCount matches the number of ids in it.
        Assert.Equal([(id, 58, 1, "63", "LCK_M_S", "sales_app"), (id, 85, 2, "81, 83", "LCK_M_U", @"CONTOSO\mmeyer")],
            rows.Select(b => (b.ServerId, b.HeadBlockerSpid, b.BlockedSessionCount, b.BlockedSpids, b.WaitType, b.HeadBlockerLoginName)));
        // 540.112 s is well above the 5 s threshold, so this chain qualifies for storage.
        Assert.Equal(540.112, rows[0].MaxWaitTimeSeconds);
        // The pass stored the same two deadlocks as a manual collection would.
        Assert.Equal(2, await _app.WithStoreAsync(db => db.DeadlockHistories.CountAsync(d => d.ServerId == id)));
        // Neither the unreachable nor the disabled server got deadlock rows.
        Assert.False(await _app.WithStoreAsync(db => db.DeadlockHistories.AnyAsync(d => d.ServerId == down || d.ServerId == off)));

        var history = await client.GetStringAsync($"/blocking/history?SelectedServerId={id}");
        Assert.Contains("<td>81, 83</td>", history);
        // Two stored chains produce two cells that start with "SPID ".
        Assert.Equal(2, Count(history, "<td>SPID "));
        var detail = await client.GetStringAsync($"/servers/detail/{id}");
        // The server detail page links to its blocking history.
        Assert.Contains($"href=\"/blocking/history?SelectedServerId={id}\"", detail);
        Assert.DoesNotContain("Password=", detail); // the connection string is shown without its password
    }

    [Fact]
    public async Task Agent_jobs_page_lists_the_jobs_and_the_chosen_jobs_steps_schedules_and_history()
    {
        var id = await AddServerAsync("Agent");
        var client = await _app.AdminClientAsync();

        var list = await client.GetStringAsync($"/agent-jobs?SelectedServerId={id}");
        // Each job in the list links to the same page with a JobId, and &amp; is how the ampersand
        // appears in the HTML. Six links means six jobs are listed.
        Assert.Equal(6, Count(list, $"/agent-jobs?SelectedServerId={id}&amp;JobId="));
        Assert.Matches(@"IndexOptimize - USER_DATABASES</a>\s*<span class=""badge bg-info ms-1"">", list);
        // The UI text is German: "Fehlgeschlagen" means failed. The badge marks a job whose last
        // run failed.
        Assert.Contains("<span class=\"badge bg-danger\">Fehlgeschlagen</span>", list);
        Assert.Contains("12 (10 ok, 2 fehlgeschlagen)", list);
        // "Schritte" (steps) only appears once a job is chosen, so its absence shows the list view
        // has no detail section.
        Assert.DoesNotContain("Schritte", list);

        // Selecting a job by its JobId adds its description, step actions, schedule text and
        // history to the page.
        var job = await client.GetStringAsync($"/agent-jobs?SelectedServerId={id}&JobId=7b3e9a41-5c2d-4f1e-9a8b-1c2d3e4f5a03");
        Assert.Contains("Weekly index and statistics maintenance", job);
        Assert.Contains("Quit (failure)", job);
        Assert.Contains("Every day(s), every 1 hour(s)", job);
        Assert.Contains("(Error 1205)", job);
    }

    [Fact]
    public async Task Pages_report_a_server_that_does_not_answer()
    {
        var id = await AddServerAsync("Unreachable", DownServer);
        var client = await _app.AdminClientAsync();

        foreach (var page in new[] { "/blocking/current", "/agent-jobs" })
        {
            // Each page is requested with the unreachable server selected.
            var response = await client.GetAsync($"{page}?SelectedServerId={id}");
            // A failed read still returns 200. The error is shown as a danger alert inside the
            // page rather than as an HTTP error status.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("alert alert-danger", await response.Content.ReadAsStringAsync());
        }

        // The deadlock parser logs the failure and stores nothing.
        var collect = await AppFactory.PostFormAsync(client, "/blocking/deadlocks?handler=Collect", new() { ["serverId"] = id }, "/blocking/deadlocks");
        // The collect post redirects even when the server fails, and nothing is written for that
        // server.
        Assert.Equal(HttpStatusCode.Redirect, collect.StatusCode);
        Assert.False(await _app.WithStoreAsync(db => db.DeadlockHistories.AnyAsync(d => d.ServerId == id)));
    }
}
