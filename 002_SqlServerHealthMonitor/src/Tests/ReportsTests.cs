/*
 * Runs the licence, alert statistics and capacity planning reports end to end against the hosted
 * app, and checks the licence rule evaluator directly with table-driven cases. Each integration
 * test seeds servers and history through _app.WithStoreAsync, signs in as the admin or as a newly
 * created viewer, posts to or fetches a Razor page, and then asserts on the stored rows and on the
 * HTML-decoded markup. The licence prices set on the fixture drive the savings figures the
 * assessment test expects. Pages print numbers with a decimal comma and a dot as thousands
 * separator, and the expected strings follow that format.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>
/// The licence optimisation, alert statistics and capacity planning reports, through the app as
/// it runs; the licence assessment reads the SQL Server stand-in started in this process.
/// </summary>
public class ReportsTests : IClassFixture<ReportsTests.App>
{
    /// <summary>The app with licence prices set, plus the stand-in on the shipped data files.</summary>
    public sealed class App : StandInApp
    {
        /// <summary>
        /// Calls the base setup first so the host configuration from the base class still applies,
        /// then adds the licence prices on top. With 7000 and 1800 per core pack, the four packs of
        /// the assessed server give the 20800 CHF asserted below.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            builder.UseSetting("LicenseCost:EnterpriseCorePackAnnualPrice", "7000");
            builder.UseSetting("LicenseCost:StandardCorePackAnnualPrice", "1800");
            builder.UseSetting("LicenseCost:Currency", "CHF");
        }
    }

    /// <summary>
    /// xUnit builds one App for the whole class, so servers, assessments and users added by one
    /// test stay in the store for the others.
    /// </summary>
    private readonly App _app;

    public ReportsTests(App app) => _app = app;

    /// <summary>Refused at once, so assessing every server stays quick.</summary>
    private const string Unreachable = "Server=127.0.0.1,1;User ID=x;Password=y;Encrypt=False;Connect Timeout=2";

    // Offline, so the infrastructure snapshot leaves the servers (and their alerts) alone.
    private Task<string> AddServerAsync(string name, string connectionString = Unreachable) => _app.WithStoreAsync(async db =>
    {
        var server = new SqlServerInstance { Name = name, ConnectionString = connectionString, Status = ServerStatus.Offline };
        db.SqlServerInstances.Add(server);
        await db.SaveChangesAsync();
        // The Id is read after SaveChangesAsync and returned, so tests can find the rows tied to
        // this server.
        return server.Id;
    });

    /// <summary>
    /// Decodes HTML entities so assertions can match plain text such as "Standard genügt" or "—"
    /// however the page encodes them.
    /// </summary>
    private async Task<string> PageAsync(HttpClient client, string url) => WebUtility.HtmlDecode(await client.GetStringAsync(url));

    [Fact]
    public async Task Assessing_all_servers_stores_the_evaluators_verdict_and_the_fleet_summary_prices_it_from_the_settings()
    {
        var id = await AddServerAsync("licence standin", _app.StandIn.ConnectionString);
        var down = await AddServerAsync("licence unreachable");
        var client = await _app.AdminClientAsync();

        // There is no serverId in the form, and both servers seeded above end up with an
        // assessment, so this handler assesses every server.
        var response = await AppFactory.PostFormAsync(client, "/Reports/License?handler=Assess", new(), "/Reports/License");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Blockers are loaded with Include because the verdict is recomputed from them below.
        var a = await _app.WithStoreAsync(db => db.LicenseAssessments.Include(x => x.Blockers).SingleAsync(x => x.ServerId == id));
        // Enterprise 2022 with 8 CPUs and 28 GB max server memory; In-Memory OLTP in InventoryDb is
        // Standard since 2016 SP1.
        Assert.Equal(("Enterprise Edition: Core-based Licensing (64-bit)", 16, 8, 4, 28672L), (a.Edition, a.MajorVersion, a.LicensableCores, a.CorePacks, a.MaxServerMemoryMB));
        var blocker = Assert.Single(a.Blockers);
        Assert.Equal(("InventoryDb", "InMemoryOLTP", false), (blocker.DatabaseName, blocker.FeatureName, blocker.BlocksStandard));
        // Recomputing the verdict from the stored inputs ties the stored verdict to
        // LicenseRuleEvaluator rather than to separate logic in the page handler.
        Assert.Equal(LicenseRuleEvaluator.EvaluateVerdict(a.Edition, a.EngineEdition, a.Blockers, a.LicensableCores, a.MaxServerMemoryMB, a.PhysicalMemoryMB), a.Verdict);
        Assert.Equal(EditionVerdict.DowngradeToStandard, a.Verdict);
        // 20800 = (7000 − 1800) × 4 core packs, in the currency taken from the settings.
        Assert.Equal((20800m, "CHF"), (a.EstimatedAnnualSavings, a.Currency));
        // A server that does not answer is stored as well, with verdict Unknown and the error.
        var failed = await _app.WithStoreAsync(db => db.LicenseAssessments.SingleAsync(x => x.ServerId == down));
        Assert.Equal(EditionVerdict.Unknown, failed.Verdict);
        // Only the presence of an error is checked, since the wording of a connection failure
        // comes from the SQL client.
        Assert.False(string.IsNullOrEmpty(failed.ErrorMessage));
        // The run-all action is audited under the admin's user name.
        Assert.True(await _app.WithStoreAsync(db => db.AuditLog.AnyAsync(e => e.Action == "LicenseAssessment.RunAll" && e.UserName == AppFactory.AdminUser)));

        var html = await PageAsync(client, "/Reports/License");
        // The fleet total uses a dot as thousands separator, so 20800 appears as 20.800.
        Assert.Contains("id=\"totalSavings\">20.800 CHF<", html);
        // The lazy [\s\S]*? spans the markup between cells, so the server name, its verdict label
        // and its savings must appear in that order.
        Assert.Matches(@"<td>licence standin</td>[\s\S]*?verdict"">Standard genügt</span>[\s\S]*?<td class=""text-end"">20.800 CHF</td>", html);
    }

    [Fact]
    public async Task A_viewer_may_read_the_licence_report_but_not_run_an_assessment()
    {
        var id = await AddServerAsync("licence viewer");
        // The scope is disposed once the user exists, so the UserManager does not outlive this
        // block.
        using (var scope = _app.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            var viewer = new ApplicationUser { UserName = "viewer@localhost", Email = "viewer@localhost", EmailConfirmed = true };
            Assert.True((await users.CreateAsync(viewer, "viewer-pass1!")).Succeeded);
            // Viewer role only: it may read the report but is refused the Assess handler.
            await users.AddToRoleAsync(viewer, ApplicationRoles.Viewer);
        }
        var client = _app.Client();
        // A successful sign-in answers with a redirect, which is the only signal checked here.
        Assert.Equal(HttpStatusCode.Redirect, (await AppFactory.SignInAsync(client, "viewer@localhost", "viewer-pass1!")).StatusCode);

        var response = await AppFactory.PostFormAsync(client, "/Reports/License?handler=Assess", new() { ["serverId"] = id }, "/Reports/License");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // The refusal is a redirect to the Identity access-denied page, not a 403 status.
        Assert.Contains("/Identity/Account/AccessDenied", response.Headers.Location!.ToString());
        // No assessment was stored, so the refusal happens before the handler writes anything.
        Assert.False(await _app.WithStoreAsync(db => db.LicenseAssessments.AnyAsync(a => a.ServerId == id)));
    }

    /// <summary>
    /// Each row gives the edition text, engine edition, one feature in use or none, the major
    /// version and product level the feature is classified against, the CPU count, max server
    /// memory in MB, and the expected verdict. 131073 MB is one MB above 128 GB (131072 MB).
    /// </summary>
    [Theory]
    // Enterprise-only features in use keep Enterprise.
    [InlineData("Enterprise Edition (64-bit)", 3, "ResourceGovernor", 16, "RTM", 8, 0L, EditionVerdict.BlockedByFeature)]
    [InlineData("Enterprise Edition (64-bit)", 3, "Compression", 13, "RTM", 8, 0L, EditionVerdict.BlockedByFeature)]
    [InlineData("Enterprise Edition (64-bit)", 3, "TransparentDataEncryption", 14, "SP2", 8, 0L, EditionVerdict.BlockedByFeature)]
    [InlineData("Enterprise Edition (64-bit)", 3, "SomethingNew", 16, "RTM", 8, 0L, EditionVerdict.BlockedByFeature)]
    // Features Standard has since 2016 SP1 (TDE since 2019), or none: Standard would do.
    [InlineData("Enterprise Edition (64-bit)", 3, "Compression", 13, "SP1", 8, 0L, EditionVerdict.DowngradeToStandard)]
    [InlineData("Enterprise Edition (64-bit)", 3, "TransparentDataEncryption", 15, "RTM", 8, 0L, EditionVerdict.DowngradeToStandard)]
    [InlineData("Enterprise Edition (64-bit)", 3, null, 16, "RTM", 8, 2147483647L, EditionVerdict.DowngradeToStandard)]
    // Beyond Standard's 24 cores or 128 GB.
    [InlineData("Enterprise Edition (64-bit)", 3, null, 16, "RTM", 26, 0L, EditionVerdict.BlockedByCapacity)]
    [InlineData("Enterprise Edition (64-bit)", 3, null, 16, "RTM", 8, 131073L, EditionVerdict.BlockedByCapacity)]
    // Not Enterprise, or a platform service billed by subscription.
    [InlineData("Standard Edition (64-bit)", 2, "ResourceGovernor", 16, "RTM", 8, 0L, EditionVerdict.NoChange)]
    [InlineData("Enterprise Edition", 8, "ResourceGovernor", 16, "RTM", 64, 0L, EditionVerdict.NoChange)]
    public void Verdict_follows_the_changeover_rules(string edition, int engineEdition, string? feature, int major, string level, int cpus, long maxServerMemoryMB, EditionVerdict expected)
    {
        // ClassifyFeature decides from the version and level whether the feature still needs
        // Enterprise. An empty list stands for no features in use.
        var blockers = feature == null ? [] : new List<LicenseFeatureBlocker> { new() { FeatureName = feature, BlocksStandard = LicenseRuleEvaluator.ClassifyFeature(feature, major, level).blocks } };
        // No socket data is given. 8 CPUs give 8 licensable cores, as in the assessment test,
        // while the 26-CPU row exceeds Standard's 24-core limit.
        var cores = LicenseRuleEvaluator.CalculateLicensableCores(cpus, null, null);

        // 64 GB physical: an unlimited max server memory is judged by it.
        Assert.Equal(expected, LicenseRuleEvaluator.EvaluateVerdict(edition, engineEdition, blockers, cores, maxServerMemoryMB, 65536));
    }

    /// <summary>
    /// Rows give the CPU count, sockets, cores per socket and expected licensable cores. When
    /// sockets and cores per socket are known they decide instead of the logical CPU count.
    /// </summary>
    [Theory]
    [InlineData(2, null, null, 4)]  // at least 4 cores per socket
    [InlineData(5, null, null, 6)]  // whole two-core packs
    [InlineData(16, 1, 8, 8)]       // physical cores, not hyper-threads
    [InlineData(6, 2, 3, 8)]        // 4 per socket on each of 2 sockets
    [InlineData(0, null, null, 0)]  // nothing known
    public void Licensable_cores_follow_the_per_core_model(int cpus, int? sockets, int? coresPerSocket, int expected) =>
        Assert.Equal(expected, LicenseRuleEvaluator.CalculateLicensableCores(cpus, sockets, coresPerSocket));

    /// <summary>
    /// Expected savings are double? because decimal cannot be an attribute argument; the cast turns
    /// them back into decimal? for the comparison. With 4 core packs, (7000 − 1800) × 4 = 20800. A
    /// zero or equal Enterprise price gives null rather than zero or a negative figure.
    /// </summary>
    [Theory]
    [InlineData(EditionVerdict.DowngradeToStandard, 7000, 1800, 20800.0)]
    [InlineData(EditionVerdict.BlockedByFeature, 7000, 1800, null)]
    [InlineData(EditionVerdict.DowngradeToStandard, 0, 1800, null)]
    [InlineData(EditionVerdict.DowngradeToStandard, 1800, 1800, null)]
    public void Savings_are_stated_only_for_a_downgrade_with_a_positive_price_difference(EditionVerdict verdict, int enterprise, int standard, double? expected) =>
        Assert.Equal((decimal?)expected, LicenseRuleEvaluator.EstimateAnnualSavings(verdict, 4, enterprise, standard));

    [Fact]
    public async Task Alert_statistics_give_mtta_mttr_noisy_and_flapping_rules_over_the_window()
    {
        // A second server lets the per-server table show alerts a on its own row.
        var a = await AddServerAsync("alerts a");
        var b = await AddServerAsync("alerts b");
        // One reference time for all seeded alerts keeps the 30-second and 10-minute gaps exact.
        var now = DateTime.UtcNow;
        await _app.WithStoreAsync(async db =>
        {
            var cpu = new AlertRule { RuleName = "stats cpu", Severity = AlertSeverity.Critical };
            var blocking = new AlertRule { RuleName = "stats blocking", Severity = AlertSeverity.Warning };
            // Three that resolved themselves within 30 s (flapping), one acknowledged after 10 min
            // and resolved after 30 min, one open, one outside the 30 days.
            for (var i = 1; i <= 3; i++)
                db.AlertInstances.Add(new AlertInstance { AlertRule = cpu, ServerId = a, TriggeredAt = now.AddHours(-i), ResolvedAt = now.AddHours(-i).AddSeconds(30) });
            db.AlertInstances.Add(new AlertInstance { AlertRule = cpu, ServerId = a, TriggeredAt = now.AddHours(-5), AcknowledgedAt = now.AddHours(-5).AddMinutes(10), ResolvedAt = now.AddHours(-5).AddMinutes(30) });
            db.AlertInstances.Add(new AlertInstance { AlertRule = blocking, ServerId = b, TriggeredAt = now.AddMinutes(-10), IsActive = true });
            // At forty days old this alert falls outside DaysBack=30 and counts in none of the
            // figures below, so the total is 5 of the 6 seeded.
            db.AlertInstances.Add(new AlertInstance { AlertRule = blocking, ServerId = b, TriggeredAt = now.AddDays(-40), ResolvedAt = now.AddDays(-40).AddSeconds(10) });
            return await db.SaveChangesAsync();
        });
        var client = await _app.AdminClientAsync();

        var html = await PageAsync(client, "/Reports/AlertStats?DaysBack=30");

        Assert.Contains("id=\"totalAlerts\">5<", html);
        Assert.Contains("id=\"activeCount\">1<", html);
        // The three flapping alerts plus the acknowledged one. The open alert has no ResolvedAt.
        Assert.Contains("id=\"resolvedCount\">4<", html);
        // Only one alert was acknowledged, 10 minutes after it fired, so the mean is 10,0 min.
        Assert.Contains("id=\"mtta\">10,0 min<", html);
        // (3 × 0.5 + 30) / 4 minutes.
        Assert.Contains("id=\"mttr\">7,9 min<", html);
        Assert.Matches(@"<td>stats cpu</td>\s*<td>Kritisch</td>\s*<td class=""text-end"">4</td>\s*<td class=""text-end"">4 \(100 %\)</td>", html);
        Assert.Matches(@"<td>alerts a</td>\s*<td class=""text-end"">4</td>\s*<td class=""text-end"">1</td>", html);
        // Flapping row: 3 of the rule's 4 alerts in the window resolved within seconds, which
        // gives 75,0 %.
        Assert.Matches(@"<td>stats cpu</td>\s*<td class=""text-end"">3</td>\s*<td class=""text-end"">4</td>\s*<td class=""text-end"">75,0 %</td>", html);
        // The open blocking alert is the only Warning left in the window.
        Assert.Contains("Warnung: 1<", html);
    }

    [Fact]
    public async Task Capacity_planning_projects_the_days_until_a_threshold_from_five_days_of_history_on()
    {
        var id = await AddServerAsync("capacity");
        // This server gets only four days of samples.
        var shortId = await AddServerAsync("capacity short");
        await _app.WithStoreAsync(db =>
        {
            // CPU climbs 3 points a day to 87 %: the 90 % threshold is 1 day away. Disk is already past its 90 %.
            for (var d = 0; d < 10; d++)
                db.PerformanceHistories.Add(new PerformanceHistory { ServerId = id, Timestamp = DateTime.UtcNow.AddDays(d - 9), CpuUsagePercent = 60 + 3 * d, ActiveConnections = 40, DiskUsagePercent = 95 });
            for (var d = 0; d < 4; d++)
                db.PerformanceHistories.Add(new PerformanceHistory { ServerId = shortId, Timestamp = DateTime.UtcNow.AddDays(-d), CpuUsagePercent = 50 });
            return db.SaveChangesAsync();
        });
        var client = await _app.AdminClientAsync();

        // historyDays=30 covers all ten seeded days.
        var html = await PageAsync(client, $"/Reports/CapacityPlanning?serverId={id}&historyDays=30&projectionDays=90");

        // The last CPU sample is 60 + 3 × 9 = 87 with a slope of 3 per day, so (90 − 87) / 3 = 1
        // day until the threshold.
        Assert.Matches(@"<tr data-metric=""CpuUsagePercent"">\s*<td>CPU \(%\)</td>\s*<td class=""text-end"">87,00</td>[\s\S]*?<td class=""text-end"">3,00</td>[\s\S]*?days"">1</td>[\s\S]*?Steigend</td>[\s\S]*?bg-danger severity"">Kritisch</span>", html);
        // Connections stay at 40, so the trend is flat and no day count is shown.
        Assert.Matches(@"<tr data-metric=""ActiveConnections"">[\s\S]*?days"">—</td>[\s\S]*?Stabil</td>[\s\S]*?bg-success severity"">Gesund</span>", html);
        // The negative lookahead keeps the match inside the disk row, so Kritisch must come from
        // that row and not from a later one.
        Assert.Matches(@"<tr data-metric=""DiskUsagePercent"">(?:(?!</tr>)[\s\S])*bg-danger severity"">Kritisch</span>", html);
        // Four days of samples fall short of the five the report needs before it projects
        // anything.
        Assert.Contains("Zu wenig Verlauf", await PageAsync(client, $"/Reports/CapacityPlanning?serverId={shortId}"));
    }
}
