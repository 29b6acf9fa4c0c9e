/*
 * Exercises scheduled e-mail reports through the hosted app: the schedule editor page, the
 * next-due-time calculation, building a report as HTML, CSV and PDF, the Send now handler, and the
 * background dispatch pass. Each test gets its own SmtpSink on a loopback port, and UseSinkAsync
 * points the stored e-mail settings at that port, so mail the app sends can be inspected as
 * recipients and raw message data. Services are resolved in a fresh scope for each step through
 * WithScopeAsync and WithStoreAsync. The AppFactory and its store are shared by every test in the
 * class, so the dispatch test first empties the schedule table.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>
/// Scheduled e-mail reports through the app as it runs: the page, the due times, the report as
/// HTML, CSV and PDF, "Send now" and the dispatch pass, mailing to an SMTP sink in the test.
/// </summary>
public class ScheduledReportsTests : IClassFixture<AppFactory>, IDisposable
{
    /// <summary>
    /// Shared across the class, so schedules and settings written by one test persist for the next.
    /// </summary>
    private readonly AppFactory _app;
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test starts its own sink on a fresh
    /// port, and Dispose stops that listener.
    /// </summary>
    private readonly SmtpSink _smtp = new();

    public ScheduledReportsTests(AppFactory app) => _app = app;

    public void Dispose() => _smtp.Dispose();

    /// <summary>
    /// A new scope per call gives each piece of work its own scoped services, including a fresh
    /// DbContext, disposed when the work completes.
    /// </summary>
    private async Task<T> WithScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        using var scope = _app.Services.CreateScope();
        return await work(scope.ServiceProvider);
    }

    /// <summary>
    /// Shortcut over WithScopeAsync for work that needs only the store.
    /// </summary>
    private Task<T> WithStoreAsync<T>(Func<MonitoringDbContext, Task<T>> work) =>
        WithScopeAsync(sp => work(sp.GetRequiredService<MonitoringDbContext>()));

    /// <summary>
    /// The schedule is returned after SaveChangesAsync so callers can read its assigned Id.
    /// </summary>
    private Task<ServerReportSchedule> AddScheduleAsync(ServerReportSchedule schedule) => WithStoreAsync(async db =>
    {
        db.ServerReportSchedules.Add(schedule);
        await db.SaveChangesAsync();
        return schedule;
    });

    /// <summary>The e-mail channel pointed at this test's sink.</summary>
    private Task UseSinkAsync(bool enabled = true, params string[] defaultRecipients) => WithScopeAsync(async sp =>
    {
        // Saving replaces the app-wide e-mail settings, so Send now and the dispatcher both mail
        // this test's sink. UseSsl is off because the sink speaks plain SMTP.
        await sp.GetRequiredService<INotificationSettingsStore>().SaveAsync("Email", new EmailSettings
        {
            Enabled = enabled, Host = "127.0.0.1", Port = _smtp.Port, UseSsl = false,
            FromAddress = "monitor@localhost", DefaultRecipients = defaultRecipients.ToList(),
        }, "test");
        // WithScopeAsync needs a result, so a dummy 0 is returned.
        return 0;
    });

    [Fact]
    public async Task Page_creates_a_schedule_and_warns_about_missing_recipients_and_a_switched_off_channel()
    {
        // The channel is saved switched off so the page shows its emailDisabled warning.
        await UseSinkAsync(enabled: false);
        var client = await _app.AdminClientAsync();
        // The form posts a padded name, no server, no recipients and no day, plus a lower-case
        // "pdf", to show how the handler normalises each one.
        var response = await AppFactory.PostFormAsync(client, "/Reports/Scheduled?handler=Save", new()
        {
            ["Schedule.Id"] = "0",
            ["Schedule.Name"] = "  Weekly overview ",
            ["Schedule.ServerId"] = "",
            ["Schedule.Recipients"] = "",
            ["Schedule.Frequency"] = "Weekly",
            ["TimeOfDayUtcText"] = "06:30",
            ["Schedule.DayOfWeek"] = "",
            ["Schedule.Format"] = "pdf",
            ["Schedule.IsEnabled"] = "true",
            ["SelectedSections"] = "health",
        }, "/Reports/Scheduled");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var stored = await WithStoreAsync(db => db.ServerReportSchedules.SingleAsync(s => s.Name == "Weekly overview"));
        // Expected: an empty server id stored as null, a weekly schedule with no day set to
        // Monday, the time parsed from "06:30", the format stored as "Pdf", and the signed-in
        // admin as creator.
        Assert.Equal((null, "Weekly", DayOfWeek.Monday, new TimeSpan(6, 30, 0), "Pdf", true, AppFactory.AdminUser),
            (stored.ServerId, stored.Frequency, stored.DayOfWeek, stored.TimeOfDayUtc, stored.Format, stored.IsEnabled, stored.CreatedBy));
        var page = await client.GetStringAsync("/Reports/Scheduled");
        Assert.Contains("Weekly overview", page);
        // With neither schedule recipients nor default recipients saved, the page shows the
        // noRecipients marker.
        Assert.Contains("id=\"noRecipients\"", page);
        Assert.Contains("id=\"emailDisabled\"", page);
    }

    /// <summary>
    /// Rows give the frequency, the weekly day, the UTC time of day, the creation time, the last
    /// send or none, and the expected due time or none. The first Daily row was created at noon the
    /// day before, so its first slot is today at 09:00. That is already past at the reference time
    /// of 10:00, so the schedule is due at once.
    /// </summary>
    [Theory]
    // Daily: a slot missed today is due at once; a send at or after the slot moves it to tomorrow;
    // a schedule created after today's slot waits for tomorrow's.
    [InlineData("Daily", null, "09:00", "2026-12-15 12:00", null, "2026-12-16 09:00")]
    [InlineData("Daily", null, "09:00", "2026-12-01 12:00", "2026-12-16 09:00", "2026-12-17 09:00")]
    [InlineData("Daily", null, "11:00", "2026-12-01 12:00", "2026-12-15 11:00", "2026-12-16 11:00")]
    [InlineData("Daily", null, "09:00", "2026-12-16 09:30", null, "2026-12-17 09:00")]
    // Weekly (now is Wednesday 2026-12-16 10:00): today's slot after last week's send, next
    // Monday after this Monday's, this Friday after last Friday's; no day, no due time.
    [InlineData("Weekly", DayOfWeek.Wednesday, "09:00", "2026-12-01 12:00", "2026-12-09 09:00", "2026-12-16 09:00")]
    [InlineData("Weekly", DayOfWeek.Wednesday, "09:00", "2026-12-01 12:00", "2026-12-16 09:00", "2026-12-23 09:00")]
    [InlineData("Weekly", DayOfWeek.Monday, "09:00", "2026-12-01 12:00", "2026-12-14 09:00", "2026-12-21 09:00")]
    [InlineData("Weekly", DayOfWeek.Friday, "09:00", "2026-12-01 12:00", "2026-12-11 09:00", "2026-12-18 09:00")]
    [InlineData("Weekly", null, "09:00", "2026-12-01 12:00", null, null)]
    public async Task Next_due_time_of_daily_and_weekly_schedules(string frequency, DayOfWeek? day, string time,
        string created, string? lastSent, string? expected)
    {
        // Exact parsing with the invariant culture keeps the rows independent of the machine's
        // culture.
        static DateTime At(string s) => DateTime.ParseExact(s, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        var schedule = new ServerReportSchedule
        {
            Frequency = frequency, DayOfWeek = day, TimeOfDayUtc = TimeSpan.Parse(time, CultureInfo.InvariantCulture),
            CreatedAt = At(created), LastSentAt = lastSent == null ? null : At(lastSent),
        };

        // The current time is passed in, so every row is judged against the same fixed reference
        // instead of the clock.
        var due = await WithScopeAsync(sp => Task.FromResult(
            sp.GetRequiredService<IScheduledReportService>().ComputeNextDueAtUtc(schedule, At("2026-12-16 10:00"))));

        // A null expectation means the schedule has no due time at all.
        Assert.Equal(expected == null ? null : At(expected), due);
    }

    [Fact]
    public async Task Report_renders_as_html_csv_and_pdf_with_its_sections()
    {
        // Seeds one server with data for each report section: two performance samples, an open
        // critical alert, an error log entry, a critical backup status, two index scans and one
        // query sample.
        var serverId = await WithStoreAsync(async db =>
        {
            var now = DateTime.UtcNow;
            // The non-ASCII name exercises the text encoding in HTML, CSV and PDF.
            var server = new SqlServerInstance { Name = "Łódź primary", ConnectionString = "Server=127.0.0.1,1", Status = ServerStatus.Offline };
            db.SqlServerInstances.Add(server);
            await db.SaveChangesAsync();
            // CPU samples of 20 and 60 match the 40.0 and 20 / 60 values asserted below.
            db.PerformanceHistories.AddRange(
                new PerformanceHistory { ServerId = server.Id, Timestamp = now.AddHours(-2), CpuUsagePercent = 20, MemoryUsageMB = 1000, ActiveConnections = 5, BlockedProcesses = 0 },
                new PerformanceHistory { ServerId = server.Id, Timestamp = now.AddHours(-1), CpuUsagePercent = 60, MemoryUsageMB = 3000, ActiveConnections = 9, BlockedProcesses = 2 });
            db.AlertInstances.Add(new AlertInstance
            {
                ServerId = server.Id, TriggeredAt = now.AddHours(-3), ActualValue = 97.5, IsActive = true,
                AlertRule = new AlertRule { RuleName = "CPU above 95", Severity = AlertSeverity.Critical },
            });
            db.ErrorLogEvents.Add(new ErrorLogEvent
            {
                ServerId = server.Id, LoggedAt = DateTime.Now.AddHours(-1), HarvestedAt = now, Level = ErrorLogLevel.Error,
                Category = ErrorLogCategory.Backup, ErrorNumber = 3041, Message = "BACKUP failed to complete the command",
            });
            db.DatabaseBackupStatuses.Add(new DatabaseBackupStatus
            {
                ServerId = server.Id, DatabaseName = "SalesDb", RecoveryModel = "FULL", Level = BackupStatusLevel.Critical,
                Reason = "No log backup for 30 h", CheckedAt = now,
            });
            var run = new IndexScanRun { Id = Guid.NewGuid(), ServerId = server.Id, ScanType = IndexScanType.Fragmented, Status = IndexScanStatus.Succeeded, StartedAt = now.AddHours(-5) };
            run.Results.Add(new IndexScanIndexResult { DatabaseName = "SalesDb", SchemaName = "dbo", TableName = "Orders", IndexName = "IX_Orders_Date", FragmentationPercent = 64, ImpactScore = 812.5, Priority = IndexActionPriority.High });
            // This older run has a higher-scoring finding, so the report must take the newest run
            // rather than the worst finding.
            var older = new IndexScanRun { Id = Guid.NewGuid(), ServerId = server.Id, ScanType = IndexScanType.Fragmented, Status = IndexScanStatus.Succeeded, StartedAt = now.AddDays(-3) };
            older.Results.Add(new IndexScanIndexResult { DatabaseName = "SalesDb", SchemaName = "dbo", TableName = "Orders", IndexName = "IX_Orders_Old", FragmentationPercent = 90, ImpactScore = 999, Priority = IndexActionPriority.High });
            db.IndexScanRuns.AddRange(run, older);
            db.QueryPerformanceHistories.Add(new QueryPerformanceHistory
            {
                ServerId = server.Id, Timestamp = now.AddHours(-1), QueryHash = "0xAB12", QueryTextSample = "SELECT * FROM dbo.Orders WHERE OrderDate > @d",
                ExecutionCount = 1200, AvgDurationMs = 850, AvgCpuTimeMs = 400, LastExecuted = now,
            });
            await db.SaveChangesAsync();
            return server.Id;
        });
        // Seven sections in this order; the indexes used below, 0 for health and 6 for index
        // actions, follow it.
        var schedule = new ServerReportSchedule
        {
            Name = "Łódź daily", ServerId = serverId, Frequency = "Daily",
            Sections = "health,alerts,errors,queries,backups,errorlog,indexactions",
        };

        var (html, doc) = await WithScopeAsync(async sp =>
        {
            var reports = sp.GetRequiredService<IScheduledReportService>();
            return (await reports.BuildHtmlAsync(schedule), await reports.BuildReportAsync(schedule));
        });
        // The renderer comes from the root provider because it is used outside the scope above.
        var renderer = _app.Services.GetRequiredService<IReportRenderer>();

        var values = new[] { "Łódź primary", "CPU above 95", "BACKUP failed to complete the command", "SalesDb", "dbo.Orders.IX_Orders_Date", "SELECT * FROM dbo.Orders WHERE OrderDate > @d" };
        // Values are compared in their WebUtility.HtmlEncode form, which is how the report markup
        // must carry characters such as ó and >.
        Assert.All(values, v => Assert.Contains(WebUtility.HtmlEncode(v), html));
        Assert.Equal(7, doc.Sections.Count);
        Assert.All(doc.Sections, s => Assert.True(s.HasRows, s.Title));
        // Commas are turned into dots so the check holds under either decimal separator.
        Assert.Equal(new[] { "2", "40.0", "20 / 60" }, doc.Sections[0].Rows.Single().Skip(2).Take(3).Select(v => v.Replace(',', '.')));
        var indexRow = Assert.Single(doc.Sections[6].Rows); // only the newest run's finding
        Assert.Equal("dbo.Orders.IX_Orders_Date", indexRow[3]);
        // The CSV bytes are read back as UTF-8.
        var csv = Encoding.UTF8.GetString(renderer.RenderCsv(doc));
        Assert.Contains("SELECT * FROM dbo.Orders WHERE OrderDate > @d", csv);
        var pdf = renderer.RenderPdf(doc);
        // A PDF file starts with the %PDF header.
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        // The font name DejaVu must appear in the raw PDF bytes.
        Assert.Contains("DejaVu", Encoding.ASCII.GetString(pdf));
    }

    [Fact]
    public async Task Send_now_mails_the_pdf_report_to_the_schedule_recipients()
    {
        // The channel is on with no default recipients, so only the schedule's own addresses
        // receive mail.
        await UseSinkAsync();
        var schedule = await AddScheduleAsync(new ServerReportSchedule
        {
            Name = "Manual pdf", Recipients = "dba@example.test; ops@example.test", Frequency = "Daily", Sections = "health,backups", Format = "Pdf",
        });
        var client = await _app.AdminClientAsync();

        // The schedule id travels in the query string; the empty form carries no other fields.
        var response = await AppFactory.PostFormAsync(client, $"/Reports/Scheduled?handler=SendNow&id={schedule.Id}", new(), "/Reports/Scheduled");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var mail = Assert.Single(_smtp.Messages);
        // The recipient text is split on the semicolon and trimmed into two addresses, in their
        // original order.
        Assert.Equal(new[] { "dba@example.test", "ops@example.test" }, mail.To);
        // The attachment name is built from the schedule name with its space turned into a hyphen.
        Assert.Contains("Content-Type: application/pdf; name=Manual-pdf-", mail.Data);
        Assert.Contains("JVBER", mail.Data); // "%PDF" in Base64
        var audit = await WithStoreAsync(db => db.AuditLog.SingleAsync(a => a.Action == "ReportSchedule.SendNow"));
        // The SendNow action is audited and marked successful once the mail has gone out.
        Assert.True(audit.Success);
    }

    [Fact]
    public async Task Dispatch_pass_sends_a_due_schedule_once_and_records_the_outcome()
    {
        await UseSinkAsync();
        // The store is shared, so schedules from other tests are deleted first; otherwise they
        // could be due and add mail to this sink.
        await WithStoreAsync(db => db.ServerReportSchedules.ExecuteDeleteAsync());
        // Three days back makes an hourly schedule due at once.
        var longAgo = DateTime.UtcNow.AddDays(-3);
        ServerReportSchedule Due(string name, string recipients) => new()
        {
            Name = name, Recipients = recipients, Frequency = "Hourly", Sections = "alerts", CreatedAt = longAgo,
        };
        var sent = await AddScheduleAsync(Due("Due", "due@example.test"));
        var nobody = await AddScheduleAsync(Due("Nobody", ""));
        var badAddress = await AddScheduleAsync(Due("Bad address", "not-an-address"));
        var off = await AddScheduleAsync(Due("Off", "off@example.test"));
        // Switched off in the store after insertion; the dispatch pass must skip it.
        await WithStoreAsync(db => db.ServerReportSchedules.Where(s => s.Id == off.Id).ExecuteUpdateAsync(u => u.SetProperty(s => s.IsEnabled, false)));
        // The dispatcher is taken from the registered hosted services so its tick can be driven by
        // hand.
        var dispatcher = _app.Services.GetServices<IHostedService>().OfType<ScheduledReportDispatchService>().Single();

        await dispatcher.RunTickAsync(CancellationToken.None);
        // The second pass sends nothing more, because the first pass stamped LastSentAt on the
        // sent schedule and moved its next due time on.
        await dispatcher.RunTickAsync(CancellationToken.None);

        Assert.Equal(new[] { "due@example.test" }, Assert.Single(_smtp.Messages).To);
        var stored = await WithStoreAsync(db => db.ServerReportSchedules.ToDictionaryAsync(s => s.Name));
        Assert.NotNull(stored["Due"].LastSentAt);
        Assert.Null(stored["Due"].LastSendError);
        // With no recipients nothing is sent and LastSentAt stays null; only the error is
        // recorded.
        Assert.Equal((null, "No recipients configured."), (stored["Nobody"].LastSentAt, stored["Nobody"].LastSendError));
        // A failed send is stamped too, so it is retried at the next slot, not every minute.
        Assert.NotNull(stored["Bad address"].LastSentAt);
        Assert.Contains("not-an-address", stored["Bad address"].LastSendError);
        Assert.Equal((null, null), (stored["Off"].LastSentAt, stored["Off"].LastSendError));

        // With the e-mail channel off, a pass sends nothing and records nothing.
        await UseSinkAsync(enabled: false);
        // Every schedule is made due again, so the switched-off channel is the only reason left
        // for sending no new mail.
        await WithStoreAsync(db => db.ServerReportSchedules.ExecuteUpdateAsync(u => u.SetProperty(s => s.LastSentAt, longAgo)));
        await dispatcher.RunTickAsync(CancellationToken.None);
        Assert.Single(_smtp.Messages);
    }

    /// <summary>
    /// Enough of an SMTP server on a loopback port to take messages from System.Net.Mail: no
    /// extensions, every command accepted; each message kept with its recipients and raw data.
    /// </summary>
    private sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free loopback port, which Port reads back after
        /// Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

        /// <summary>
        /// A concurrent queue, because each connection is served on its own task while the test
        /// reads the messages.
        /// </summary>
        public ConcurrentQueue<(string[] To, string Data)> Messages { get; } = new();

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public SmtpSink()
        {
            _listener.Start();
            // The accept loop runs in the background and ends when Stop makes AcceptTcpClientAsync
            // throw.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await _listener.AcceptTcpClientAsync(); }
                    catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
                    // Each client is served on its own task so a slow connection does not hold up
                    // the next accept.
                    _ = Task.Run(() => ServeAsync(client));
                }
            });
        }

        private async Task ServeAsync(TcpClient client)
        {
            // Disposes the client, and with it the connection, when serving ends.
            using var _ = client;
            var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII);
            // SMTP lines end in CRLF, and AutoFlush sends each reply at once so the client is not
            // left waiting.
            await using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            // The client waits for this greeting before it sends EHLO.
            await writer.WriteLineAsync("220 sink");
            var to = new List<string>();
            while (await reader.ReadLineAsync() is { } line)
            {
                // Only the first word matters. EHLO, MAIL and the like fall through to the plain
                // 250 reply, so the client sees a server with no extensions.
                var verb = line.Split(' ')[0].ToUpperInvariant();
                // Keeps the address between the angle brackets of RCPT TO:<...>.
                if (verb == "RCPT") to.Add(line[(line.IndexOf('<') + 1)..line.LastIndexOf('>')]);
                if (verb == "DATA")
                {
                    await writer.WriteLineAsync("354 go on");
                    var data = new StringBuilder();
                    // Message lines are collected until the lone dot that ends DATA; the dot
                    // itself is not stored.
                    while (await reader.ReadLineAsync() is { } dataLine && dataLine != ".")
                        data.Append(dataLine).Append("\r\n");
                    // The recipients are copied out and then cleared, so a second message on the
                    // same connection starts with an empty list.
                    Messages.Enqueue((to.ToArray(), data.ToString()));
                    to.Clear();
                }
                // QUIT gets 221 and closes the connection, skipping the 250 below.
                if (verb == "QUIT")
                {
                    await writer.WriteLineAsync("221 bye");
                    return;
                }
                // Answers every other command with 250, and after DATA this same line acknowledges
                // the end of the message.
                await writer.WriteLineAsync("250 ok");
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
