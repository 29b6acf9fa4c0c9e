/*
 * Checks the error log feature end to end. It covers the live Entries and ExportCsv handlers, a
 * harvest pass into the store with its alert, the Harvested history and the EventDetail handler.
 * Each test builds its own StandIn with NewStandIn and ErrorLog. Each also registers a fresh
 * server row through ServerAsync, so tests sharing the one App fixture never see each other's
 * events. The admin client or a service resolved from the app's container then drives the code.
 * StoreAsync and the JSON helpers read back what was stored or returned. Now drops sub-second
 * ticks so times written to the data files compare equal after they are read back.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>
/// The error log page, its harvest and its alerts, reading the SQL Server stand-in run in this
/// process with the log lines each test writes.
/// </summary>
public class ErrorLogTests : IClassFixture<ErrorLogTests.App>
{
    /// <summary>The app with the timed harvest switched off; a test runs a harvest pass itself.</summary>
    public sealed class App() : AppFactory(services => services
        .Configure<ErrorLogMonitoringSettings>(s => s.Enabled = false));

    /// <summary>
    /// One App instance is shared by every test in the class, so the store keeps rows across tests;
    /// that is why server names carry a random suffix.
    /// </summary>
    private readonly App _app;

    public ErrorLogTests(App app) => _app = app;

    /// <summary>The stand-in over a folder of its own, answering as the given engine edition.</summary>
    private static StandIn NewStandIn(int engineEdition = 3)
    {
        // The serverproperty table is a header of tab-separated name, type and value columns plus
        // one EngineEdition row; the Azure test passes 5, the others keep the default.
        var standIn = StandIn.Empty();
        standIn.Write("serverproperty", "property\ttype\tvalue", $"EngineEdition\tint\t{engineEdition}");
        return standIn;
    }

    /// <summary>
    /// Each call replaces the whole xp_readerrorlog table, so a test that wants a log to grow
    /// writes the earlier lines again, as the harvest test does with first. Times use the invariant
    /// culture and whole seconds so the format does not depend on the machine.
    /// </summary>
    private static void ErrorLog(StandIn standIn, IEnumerable<(DateTime At, string Process, string Text)> lines) =>
        standIn.Write("xp_readerrorlog", ["LogDate:datetime\tProcessInfo:nvarchar(50)\tText:nvarchar(4000)",
            .. lines.Select(l => $"{l.At.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}\t{l.Process}\t{l.Text}")]);

    /// <summary>The local time in whole seconds, as the stand-in's data files carry it.</summary>
    private static DateTime Now
    {
        get
        {
            // DateTime.Now is read once so both parts of the subtraction see the same instant. For
            // example, 12:00:05.7 loses its 0.7 s remainder of ticks and becomes 12:00:05.
            var now = DateTime.Now;
            return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        }
    }

    private async Task<string> ServerAsync(string connectionString, bool enabled = false)
    {
        // The server row is added in its own scope and saved before the id is returned, so any
        // handler or service that looks it up later finds it. Only the harvest test turns
        // IsEnabled on before running a tick; the Azure test hands the id to HarvestAsync
        // directly.
        using var scope = _app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
        var server = new SqlServerInstance { Name = "errorlog-" + Guid.NewGuid().ToString("N")[..8], ConnectionString = connectionString, IsEnabled = enabled };
        db.SqlServerInstances.Add(server);
        await db.SaveChangesAsync();
        return server.Id;
    }

    private async Task<T> StoreAsync<T>(Func<MonitoringDbContext, Task<T>> read)
    {
        // A new scope gives a new DbContext for each read, so results come from the database and
        // not from entities tracked by an earlier context.
        using var scope = _app.Services.CreateScope();
        return await read(scope.ServiceProvider.GetRequiredService<MonitoringDbContext>());
    }

    private static async Task<JsonElement> JsonAsync(HttpClient client, string url) =>
        JsonDocument.Parse(await client.GetStringAsync(url)).RootElement;

    /// <summary>
    /// Reads the named string property from each element of the response's data array, in the order
    /// the handler returned them.
    /// </summary>
    private static string[] Strings(JsonElement json, string name) =>
        json.GetProperty("data").EnumerateArray().Select(e => e.GetProperty(name).GetString()!).ToArray();

    /// <summary>
    /// The counts object is read in the fixed order critical, error, warning, information, so a
    /// test can compare it with a four-element array.
    /// </summary>
    private static int[] Counts(JsonElement json) =>
        new[] { "critical", "error", "warning", "information" }.Select(l => json.GetProperty("counts").GetProperty(l).GetInt32()).ToArray();

    [Fact]
    public async Task Live_entries_are_classified_counted_per_level_filtered_and_capped()
    {
        // The log holds 1 + 4 + 10 + 105 = 120 lines, all five minutes old, so hours=0 and any
        // level filter decide what is returned.
        using var standIn = NewStandIn();
        var at = Now.AddMinutes(-5);
        ErrorLog(standIn, [
            (at, "spid52", "Error: 824, Severity: 24, State: 2."),
            .. Enumerable.Range(0, 4).Select(i => (at, "spid84", "Error: 9002, Severity: 17, State: 2.")),
            .. Enumerable.Range(0, 10).Select(i => (at, "Logon", $"Login failed for user 'app'. [CLIENT: 10.0.0.{i}]")),
            .. Enumerable.Range(0, 105).Select(i => (at, "spid9s", $"Starting up database 'db{i}'.")),
        ]);
        // Two archive rows make the page offer archive 1 as a choice besides the current log.
        standIn.Write("xp_enumerrorlogs", "Archive #:int\tDate:datetime\tLog File Size (Byte):int", "0\tnow-1m\t912331", "1\tnow-3d\t3312331");
        var id = await ServerAsync(standIn.ConnectionString);
        var client = await _app.AdminClientAsync();

        var page = await client.GetStringAsync($"/ErrorLog?SelectedServerId={id}");
        Assert.Contains("<option value=\"1\">Archiv 1 (", page);

        // Counts cover every matching line, the rows stop at maxRows (at least 100).
        var json = await JsonAsync(client, $"/ErrorLog?handler=Entries&selectedServerId={id}&hours=0&maxRows=10");
        // maxRows=10 still yields 100 rows, so the floor applies. With 120 matching lines the
        // result is truncated, while the counts cover all 120.
        Assert.Equal(100, json.GetProperty("data").GetArrayLength());
        Assert.True(json.GetProperty("truncated").GetBoolean());
        Assert.Equal([1, 4, 10, 105], Counts(json));

        json = await JsonAsync(client, $"/ErrorLog?handler=Entries&selectedServerId={id}&hours=0&minLevel=error");
        // With minLevel=error the warning and information lines drop out of both the rows and the
        // counts. The 5 rows left are under the cap, so truncated is false.
        Assert.False(json.GetProperty("truncated").GetBoolean());
        Assert.Equal([1, 4, 0, 0], Counts(json));
        Assert.Equal(["critical", "error", "error", "error", "error"], Strings(json, "level"));
        var critical = json.GetProperty("data")[0];
        // The number and severity are parsed out of the "Error: 824, Severity: 24" text, and the
        // line is put in the integrity category.
        Assert.Equal(("integrity", 824, 24), (critical.GetProperty("category").GetString(), critical.GetProperty("errorNumber").GetInt32(), critical.GetProperty("severity").GetInt32()));
    }

    [Fact]
    public async Task Csv_export_writes_the_filtered_lines_one_quoted_row_each()
    {
        // Only the 9002 line passes MinLevel=error. Its text carries quote marks and a literal
        // backslash-n pair, to show how the export escapes them.
        using var standIn = NewStandIn();
        var at = Now.AddMinutes(-5);
        ErrorLog(standIn, [
            (at, "spid9s", "Starting up database 'SalesDb'."),
            (at, "spid84", "Error: 9002, Severity: 17, State: 2. Log \"InventoryDb\"\\nis full"),
        ]);
        var id = await ServerAsync(standIn.ConnectionString);
        var client = await _app.AdminClientAsync();

        var response = await AppFactory.PostFormAsync(client, "/ErrorLog?handler=ExportCsv", new()
        {
            ["SelectedServerId"] = id,
            ["LogSource"] = "sqlserver",
            ["MinLevel"] = "error",
            ["Hours"] = "0",
        }, $"/ErrorLog?SelectedServerId={id}");

        Assert.Equal("text/csv", response.Content.Headers.ContentType?.MediaType);
        // The trailing newline is trimmed and the text is split on Environment.NewLine, so the
        // expected rows assume the export ends each line with the platform newline.
        var lines = (await response.Content.ReadAsStringAsync()).TrimEnd().Split(Environment.NewLine);
        // Text columns are wrapped in quotes and inner quotes are doubled, while the numbers stay
        // bare. The literal backslash-n becomes a space: Log "InventoryDb"\nis full turns into Log
        // ""InventoryDb"" is full.
        Assert.Equal(["Timestamp,Level,Category,Error,Severity,Process,Message",
            $"{at:yyyy-MM-dd HH:mm:ss},Error,Storage,9002,17,\"spid84\",\"Error: 9002, Severity: 17, State: 2. Log \"\"InventoryDb\"\" is full\""], lines);
    }

    [Fact]
    public async Task Harvest_keeps_the_first_read_as_baseline_then_stores_only_newer_lines_and_alerts_on_errors()
    {
        using var standIn = NewStandIn();
        var now = Now;
        (DateTime, string, string)[] first =
        [
            (now.AddHours(-3), "Logon", "Login failed for user 'app'."),
            (now.AddHours(-2), "spid84", "Error: 9002, Severity: 17, State: 2."),
            (now.AddHours(-2), "spid84", "The transaction log for database 'InventoryDb' is full due to 'LOG_BACKUP'."),
        ];
        ErrorLog(standIn, first);
        var id = await ServerAsync(standIn.ConnectionString, enabled: true);
        // Gets the one registered ErrorLogHarvestBackgroundService instance. The App fixture
        // disables its timed loop, so only the RunTickAsync calls below harvest.
        var harvester = _app.Services.GetServices<IHostedService>().OfType<ErrorLogHarvestBackgroundService>().Single();

        await harvester.RunTickAsync(CancellationToken.None);

        // The rows are filtered by source so that only the SQL Server log's events are counted for
        // this server.
        var stored = await StoreAsync(db => db.ErrorLogEvents.Where(e => e.ServerId == id && e.Source == ErrorLogSource.SqlServer).ToListAsync());
        Assert.Equal(3, stored.Count);
        var state = await StoreAsync(db => db.ErrorLogHarvestStates.SingleAsync(s => s.ServerId == id && s.Source == ErrorLogSource.SqlServer));
        // The first read stores all three lines as baseline and sets the mark to the newest line,
        // now minus 2 h. It raises no alert even though a 9002 error is among those lines.
        Assert.Equal((true, now.AddHours(-2), null), (state.IsBaselined, state.LastLoggedAt, state.LastError));
        var storedError = stored.Single(e => e.ErrorNumber == 9002);
        Assert.Equal((ErrorLogLevel.Error, ErrorLogCategory.Storage, ErrorLogContextStatus.Captured), (storedError.Level, storedError.Category, storedError.ContextStatus));
        Assert.False(await StoreAsync(db => db.AlertInstances.AnyAsync(a => a.ServerId == id)));

        // An older line, a line stored before at the mark, a new line at the mark and a new error.
        ErrorLog(standIn, [
            (now.AddHours(-4), "spid9s", "Starting up database 'late'."),
            .. first,
            (now.AddHours(-2), "spid12s", "Recovery is complete."),
            (now.AddMinutes(-30), "spid90", "Error: 9002, Severity: 17, State: 2."),
        ]);
        // The second tick skips the line from now minus 4 h and the three lines stored before. It
        // still stores the unseen line that sits exactly at the mark, so lines are not dropped
        // just for having the same timestamp as the mark.
        await harvester.RunTickAsync(CancellationToken.None);

        // Ordering by Id and skipping the three baseline rows leaves just what the second tick
        // added.
        var added = await StoreAsync(db => db.ErrorLogEvents
            .Where(e => e.ServerId == id && e.Source == ErrorLogSource.SqlServer).OrderBy(e => e.Id).Skip(3).ToListAsync());
        Assert.Equal([(now.AddHours(-2), "Recovery is complete."), (now.AddMinutes(-30), "Error: 9002, Severity: 17, State: 2.")],
            added.Select(e => (e.LoggedAt, e.Message)));
        state = await StoreAsync(db => db.ErrorLogHarvestStates.SingleAsync(s => s.ServerId == id && s.Source == ErrorLogSource.SqlServer));
        Assert.Equal(now.AddMinutes(-30), state.LastLoggedAt);
        // One alert for the error level; the Agent log's copy of the same line finds it open.
        var alert = Assert.Single(await StoreAsync(db => db.AlertInstances.Include(a => a.AlertRule).Where(a => a.ServerId == id).ToListAsync()));
        // The alert rule is keyed on the ErrorLogEvent metric with the Error level as its
        // threshold, and the one new error line gives an actual value of 1.
        Assert.Equal((MetricType.ErrorLogEvent, (double)ErrorLogLevel.Error, 1.0), (alert.AlertRule!.MetricType, alert.AlertRule.Threshold, alert.ActualValue));
        Assert.Contains("Error: 9002", alert.AdditionalData);
    }

    [Fact]
    public async Task Azure_sql_database_shows_a_note_reads_as_unavailable_and_is_not_baselined()
    {
        // Engine edition 5 makes both the page and the Entries handler report the log as
        // unavailable, with no rows.
        using var standIn = NewStandIn(engineEdition: 5);
        var id = await ServerAsync(standIn.ConnectionString);
        var client = await _app.AdminClientAsync();

        Assert.Contains("Azure SQL Database has no instance-level error log. Managed", await client.GetStringAsync($"/ErrorLog?SelectedServerId={id}"));
        var json = await JsonAsync(client, $"/ErrorLog?handler=Entries&selectedServerId={id}");
        Assert.Equal("Azure SQL Database has no instance-level error log.", json.GetProperty("unavailable").GetString());

        using var scope = _app.Services.CreateScope();
        // HarvestAsync is called directly for the SQL Server source. It returns an error and no
        // events, and it stores a state row with IsBaselined still false and LastError set to that
        // same error.
        var result = await scope.ServiceProvider.GetRequiredService<IErrorLogHarvestService>().HarvestAsync(id, ErrorLogSource.SqlServer);
        Assert.Equal((true, 0), (result.Error != null, result.Events.Count));
        var state = await StoreAsync(db => db.ErrorLogHarvestStates.SingleAsync(s => s.ServerId == id));
        Assert.Equal((false, result.Error), (state.IsBaselined, state.LastError));
    }

    [Fact]
    public async Task History_pages_newest_first_and_filters_by_source_level_text_and_hours()
    {
        // Only stored rows are read in this test, so the server's connection string is never used.
        var id = await ServerAsync("Server=127.0.0.1,1");
        var now = Now;
        await StoreAsync(async db =>
        {
            // Thirty events one minute apart, with i = 0 newest. Indexes 0 to 9 are Agent lines
            // and 10 to 29 are SQL Server lines; every third index (0, 3, 6, and so on) is an
            // Error. A three-hour-old "old" error lies outside any one-hour window.
            db.ErrorLogEvents.AddRange(Enumerable.Range(0, 30).Select(i => new ErrorLogEvent
            {
                ServerId = id,
                LoggedAt = now.AddMinutes(-i),
                Source = i < 10 ? ErrorLogSource.SqlAgent : ErrorLogSource.SqlServer,
                Level = i % 3 == 0 ? ErrorLogLevel.Error : ErrorLogLevel.Information,
                Message = $"line {i}",
            }));
            db.ErrorLogEvents.Add(new ErrorLogEvent { ServerId = id, LoggedAt = now.AddHours(-3), Source = ErrorLogSource.SqlServer, Level = ErrorLogLevel.Error, Message = "old" });
            db.ErrorLogHarvestStates.Add(new ErrorLogHarvestState { ServerId = id, Source = ErrorLogSource.SqlServer, IsBaselined = true, LastError = "boom" });
            return await db.SaveChangesAsync();
        });
        var client = await _app.AdminClientAsync();
        var url = $"/ErrorLog?handler=Harvested&selectedServerId={id}";

        var json = await JsonAsync(client, url + "&logSource=&hours=1&pageSize=25&currentPage=2");
        Assert.Equal(30, json.GetProperty("totalCount").GetInt32());
        Assert.True(json.GetProperty("truncated").GetBoolean());
        Assert.Equal(["line 25", "line 26", "line 27", "line 28", "line 29"], Strings(json, "text"));
        // The baselines list carries the seeded harvest state for the SQL Server source, including
        // its LastError text.
        var baseline = Assert.Single(json.GetProperty("baselines").EnumerateArray());
        Assert.Equal(("SqlServer", true, "boom"), (baseline.GetProperty("source").GetString(), baseline.GetProperty("isBaselined").GetBoolean(), baseline.GetProperty("lastError").GetString()));

        json = await JsonAsync(client, url + "&logSource=agent&minLevel=error&hours=1");
        // Agent lines (i < 10) that are errors (i % 3 == 0) are 0, 3, 6 and 9.
        Assert.Equal(["line 0", "line 3", "line 6", "line 9"], Strings(json, "text"));
        Assert.All(Strings(json, "source"), s => Assert.Equal("SqlAgent", s));

        json = await JsonAsync(client, url + "&logSource=sqlserver&minLevel=error&hours=0");
        // With hours=0 there is no time limit, so SQL Server errors 12 to 27 come first and the
        // three-hour-old row comes last.
        Assert.Equal(["line 12", "line 15", "line 18", "line 21", "line 24", "line 27", "old"], Strings(json, "text"));

        json = await JsonAsync(client, url + "&logSource=sqlserver&search=line%202&hours=1");
        Assert.Equal(10, json.GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Event_detail_carries_the_stored_context_and_what_happened_around_it()
    {
        var id = await ServerAsync("Server=127.0.0.1,1");
        var other = await ServerAsync("Server=127.0.0.1,2");
        var loggedAt = Now.AddHours(-1);
        // The event's LoggedAt is local time while deadlock and performance rows are stored in
        // UTC. The deadlock 30 s after utc comes out at offset 30 only if the handler puts both on
        // the same basis.
        var utc = loggedAt.ToUniversalTime();
        var eventId = await StoreAsync(async db =>
        {
            var evt = new ErrorLogEvent
            {
                ServerId = id, LoggedAt = loggedAt, Source = ErrorLogSource.SqlServer, Level = ErrorLogLevel.Error,
                ErrorNumber = 1205, ProcessInfo = "spid71", Message = "Error: 1205, Severity: 13, State: 51.",
                ContextStatus = ErrorLogContextStatus.Captured, ContextJson = "[{\"text\":\"Deadlock encountered\"}]",
            };
            db.ErrorLogEvents.Add(evt);
            db.DeadlockHistories.Add(new DeadlockHistory { ServerId = id, Timestamp = utc.AddSeconds(30), ProcessCount = 2, DatabaseNames = "SalesDb" });
            db.PerformanceHistories.Add(new PerformanceHistory { ServerId = id, Timestamp = utc.AddMinutes(-2), CpuUsagePercent = 87.5 });
            // The performance samples lie 2 min before and 5 min after the event. The nearer one,
            // at 87.5 % CPU, is the one returned.
            db.PerformanceHistories.Add(new PerformanceHistory { ServerId = id, Timestamp = utc.AddMinutes(5), CpuUsagePercent = 10 });
            await db.SaveChangesAsync();
            return evt.Id;
        });
        var client = await _app.AdminClientAsync();

        var json = await JsonAsync(client, $"/ErrorLog?handler=EventDetail&selectedServerId={id}&id={eventId}");
        Assert.Equal(("Captured", "Deadlock encountered"), (json.GetProperty("contextStatus").GetString(), json.GetProperty("context")[0].GetProperty("text").GetString()));
        // Only the deadlock is listed as an item around the event; the performance samples appear
        // as nearestSample and not among the items.
        var item = Assert.Single(json.GetProperty("items").EnumerateArray());
        Assert.Equal(("deadlock", "SalesDb", 30.0), (item.GetProperty("kind").GetString(), item.GetProperty("detail").GetString(), item.GetProperty("offsetSeconds").GetDouble()));
        Assert.Equal(87.5, json.GetProperty("nearestSample").GetProperty("cpuUsagePercent").GetDouble());

        // Another server's id does not reach the event.
        json = await JsonAsync(client, $"/ErrorLog?handler=EventDetail&selectedServerId={other}&id={eventId}");
        // The lookup is keyed on both the server and the event id, so the right event id under
        // another server is reported as not found.
        Assert.Equal("Event not found", json.GetProperty("error").GetString());
    }
}
