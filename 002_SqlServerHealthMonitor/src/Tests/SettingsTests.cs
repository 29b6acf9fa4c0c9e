/*
 * Exercises the Settings pages of the running app by posting forms as the admin, then checking
 * both the store and the status line the page shows afterwards. SettingsTests shares one
 * AppFactory across its tests, so rows left by other tests stay in the store; lookups go by unique
 * names, Ids or audit targets, and AuditAsync orders by Id so that Last() picks the newest row.
 * Notification tests save a channel first, then read it back through INotificationSettingsStore or
 * catch the outgoing request on a local HttpListener. LicenseTests instead builds a fresh App per
 * test with a generated public key whose private half is discarded, so every licence file fails
 * verification and the refusal paths are what get checked.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>The Settings pages (alert rules, silences, baselines, audit log, notifications, users)
/// through the app as it runs.</summary>
public partial class SettingsTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public SettingsTests(AppFactory app) => _app = app;

    /// <summary>
    /// Ordered by Id so callers can take Last() as the most recent row of that action.
    /// </summary>
    private Task<List<AuditLogEntry>> AuditAsync(string action) =>
        _app.WithStoreAsync(db => db.AuditLog.Where(a => a.Action == action).OrderBy(a => a.Id).ToListAsync());

    /// <summary>The status line a page shows after a post (TempData or the page's own message).</summary>
    private static async Task<string> StatusAsync(HttpClient client, string page)
    {
        // Fetches the page with a fresh GET, because the status from a post appears on the next
        // load after the redirect; an empty string comes back when no status div is found.
        var match = StatusLine().Match(await client.GetStringAsync(page));
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : "";
    }

    /// <summary>
    /// Matches a success or danger alert div and captures its text up to the first tag; HtmlDecode
    /// then turns entities back into plain characters.
    /// </summary>
    [GeneratedRegex("<div class=\"alert alert-(?:success|danger)\"[^>]*>([^<]*)<")]
    private static partial Regex StatusLine();

    [Fact]
    public async Task Alert_rule_is_created_updated_toggled_and_deleted_with_an_audit_row_each()
    {
        var client = await _app.AdminClientAsync();
        // One form serves both create and update: Id "0" creates a rule, a stored Id updates it.
        Dictionary<string, string> Form(string id, bool severityDefault) => new()
        {
            ["Rule.Id"] = id, ["Rule.RuleName"] = " CPU high ", ["Rule.MetricType"] = "CpuUsage", ["Rule.Condition"] = "GreaterThan",
            ["Rule.Threshold"] = "90", ["Rule.Severity"] = "High", ["Rule.ServerId"] = "", ["Rule.ConsecutiveFailures"] = "0",
            ["SelectedChannels"] = "Teams", ["UseSeverityDefault"] = severityDefault ? "true" : "false",
        };

        Assert.Equal(HttpStatusCode.Redirect, (await AppFactory.PostFormAsync(client, "/Settings/Alerts?handler=Save", Form("0", false), "/Settings/Alerts")).StatusCode);
        var rule = await _app.WithStoreAsync(db => db.AlertRules.SingleAsync(r => r.RuleName == "CPU high"));
        // The name " CPU high " is stored trimmed, ConsecutiveFailures "0" comes back as 1, the
        // "Teams" channel is stored as "teams", the empty server becomes null (all servers) and a
        // new rule starts enabled.
        Assert.Equal((90d, AlertSeverity.High, (string?)null, "teams", 1, true), (rule.Threshold, rule.Severity, rule.ServerId, rule.NotificationChannels, rule.ConsecutiveFailures, rule.IsEnabled));
        Assert.Equal("Alert rule created.", await StatusAsync(client, "/Settings/Alerts"));

        // Toggling the enabled rule turns it off before the update is posted.
        await AppFactory.PostFormAsync(client, $"/Settings/Alerts?handler=Toggle&id={rule.Id}", new(), "/Settings/Alerts");
        // An update copies the form's fields; the switch it does not carry keeps its stored value.
        await AppFactory.PostFormAsync(client, "/Settings/Alerts?handler=Save", Form(rule.Id.ToString(), true), "/Settings/Alerts");
        rule = await _app.WithStoreAsync(db => db.AlertRules.SingleAsync(r => r.Id == rule.Id));
        // The update carries no IsEnabled field, so the rule stays off, and with
        // UseSeverityDefault set the channels are stored as null even though Teams is still
        // selected.
        Assert.Equal((false, (string?)null), (rule.IsEnabled, rule.NotificationChannels));

        await AppFactory.PostFormAsync(client, $"/Settings/Alerts?handler=Delete&id={rule.Id}", new(), "/Settings/Alerts");
        Assert.False(await _app.WithStoreAsync(db => db.AlertRules.AnyAsync(r => r.Id == rule.Id)));

        // Each of the four actions has exactly one row against this rule's Id, written by the
        // admin and marked successful.
        foreach (var action in new[] { "AlertRule.Created", "AlertRule.Toggled", "AlertRule.Updated", "AlertRule.Deleted" })
        {
            var audit = Assert.Single(await AuditAsync(action), a => a.Target == rule.Id.ToString());
            Assert.Equal((AppFactory.AdminUser, true), (audit.UserName, audit.Success));
        }
        // The toggle row's details name the rule and the state it moved to.
        Assert.Equal("CPU high -> disabled", (await AuditAsync("AlertRule.Toggled")).Single(a => a.Target == rule.Id.ToString()).Details);
    }

    [Fact]
    public async Task Silence_times_are_taken_as_utc_a_reversed_window_is_refused_and_end_now_ends_it()
    {
        var client = await _app.AdminClientAsync();
        var now = DateTime.UtcNow;
        // Times go in as text to the minute in the invariant culture, so seconds are lost before
        // the page sees them.
        Dictionary<string, string> Form(DateTime starts, DateTime ends) => new()
        {
            ["Silence.Id"] = "0", ["Silence.ServerId"] = "", ["Silence.AlertRuleId"] = "0", ["Silence.Reason"] = " patch night ",
            ["StartsAtText"] = starts.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture), ["EndsAtText"] = ends.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture),
        };

        // A start two hours from now and an end one hour from now is a reversed window.
        await AppFactory.PostFormAsync(client, "/Settings/Silences?handler=Save", Form(now.AddHours(2), now.AddHours(1)), "/Settings/Silences");
        Assert.Equal("End time must be after start time.", await StatusAsync(client, "/Settings/Silences"));
        // The refused window stored no row.
        Assert.False(await _app.WithStoreAsync(db => db.AlertSilences.AnyAsync(s => s.Reason == "patch night")));

        await AppFactory.PostFormAsync(client, "/Settings/Silences?handler=Save", Form(now.AddHours(-1), now.AddHours(1)), "/Settings/Silences");
        var silence = await _app.WithStoreAsync(db => db.AlertSilences.SingleAsync(s => s.Reason == "patch night"));
        // Expected times are now cut to the minute, matching the form text, and are compared with
        // the stored values unchanged, which shows the text was taken as UTC.
        var minute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);
        // Reason is stored trimmed, the empty server and rule "0" become null, and the creator is
        // the signed-in admin.
        Assert.Equal((minute.AddHours(-1), minute.AddHours(1), (string?)null, (int?)null, AppFactory.AdminUser),
            (silence.StartsAtUtc, silence.EndsAtUtc, silence.ServerId, silence.AlertRuleId, silence.CreatedBy));

        await AppFactory.PostFormAsync(client, $"/Settings/Silences?handler=EndNow&id={silence.Id}", new(), "/Settings/Silences");
        // EndNow moves the end to the present instead of deleting the silence.
        Assert.True(await _app.WithStoreAsync(db => db.AlertSilences.Where(s => s.Id == silence.Id).Select(s => s.EndsAtUtc).SingleAsync()) <= DateTime.UtcNow);
        Assert.Single(await AuditAsync("AlertSilence.Created"), a => a.Target == silence.Id.ToString());
        Assert.Single(await AuditAsync("AlertSilence.EndedEarly"), a => a.Target == silence.Id.ToString());
    }

    [Fact]
    public async Task Baselines_are_recalculated_from_the_last_30_days_of_stored_history()
    {
        // Local time, because the baseline is expected under the local weekday and hour.
        var local = DateTime.Now;
        var serverId = await _app.WithStoreAsync(async db =>
        {
            var server = new SqlServerInstance { Name = "baseline", ConnectionString = "Server=baseline", Status = ServerStatus.Online };
            db.SqlServerInstances.Add(server);
            // The same weekday and hour one, two and three weeks ago, and five weeks ago (too old).
            foreach (var (weeks, cpu) in new[] { (1, 10d), (2, 20d), (3, 30d), (5, 1000d) })
                db.PerformanceHistories.Add(new PerformanceHistory
                {
                    ServerId = server.Id, Timestamp = local.AddDays(-7 * weeks).ToUniversalTime(),
                    CpuUsagePercent = cpu, TopWaitType = "", DatabaseName = "",
                });
            await db.SaveChangesAsync();
            return server.Id;
        });
        var client = await _app.AdminClientAsync();

        // Recalculates baselines for this one server only.
        var response = await AppFactory.PostFormAsync(client, "/Settings/Baselining?handler=Recalculate", new() { ["serverId"] = serverId }, "/Settings/Baselining");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var cpu = await _app.WithStoreAsync(db => db.MetricBaselines.SingleAsync(b => b.ServerId == serverId && b.MetricName == "CpuUsagePercent"));
        // Of 10, 20, 30 and 1000 only the first three fall within the last 30 days. Mean 20;
        // standard deviation sqrt((10² + 0² + 10²) / (3 − 1)) = 10, so the divisor is n − 1; the
        // bucket is now's local weekday and hour.
        Assert.Equal((20d, 10d, 3, (int)local.DayOfWeek, local.Hour), (cpu.AvgValue, cpu.StdDev, cpu.SampleCount, cpu.DayOfWeek, cpu.Hour));
        // Follows the redirect to read the status message and the baselines table.
        var page = await client.GetStringAsync(response.Headers.Location!.ToString());
        Assert.Contains("Baselines erfolgreich neu berechnet.", page);
        Assert.Contains("<td>CpuUsagePercent</td>", page);
    }

    [Fact]
    public async Task Audit_log_page_filters_by_user_action_status_and_date()
    {
        await _app.WithStoreAsync(db =>
        {
            // The third row is backdated ten days; the others keep the default timestamp.
            db.AuditLog.AddRange(
                new AuditLogEntry { UserName = "alice@filter", Action = "Filter.One", Target = "a1", Success = true },
                new AuditLogEntry { UserName = "bob@filter", Action = "Filter.One", Target = "b1", Success = false },
                new AuditLogEntry { UserName = "alice@filter", Action = "Filter.Two", Target = "a2-old", Success = true, Timestamp = DateTime.UtcNow.AddDays(-10) });
            return db.SaveChangesAsync();
        });
        var client = await _app.AdminClientAsync();
        async Task<string[]> TargetsAsync(string query)
        {
            var html = await client.GetStringAsync("/Settings/AuditLog?" + query);
            // Cuts the page at the audit table and keeps only the three targets made here, so rows
            // from other tests do not count; the sort makes the comparison order-free.
            var table = html[html.IndexOf("id=\"auditTable\"", StringComparison.Ordinal)..];
            return Regex.Matches(table, "<td>(a1|b1|a2-old)</td>").Select(m => m.Groups[1].Value).Order().ToArray();
        }

        // Both rows of the first user come back, whatever their action, status or age.
        Assert.Equal(new[] { "a1", "a2-old" }, await TargetsAsync("UserFilter=alice@filter"));
        // Action and status filters combine: of the two Filter.One rows only the failed one
        // remains.
        Assert.Equal(new[] { "b1" }, await TargetsAsync("ActionFilter=Filter.One&StatusFilter=failure"));
        // "filter" matches both users, so the user filter matches part of the name; FromDate two
        // days back drops the ten-day-old row and the success filter drops the failed one.
        Assert.Equal(new[] { "a1" }, await TargetsAsync($"UserFilter=filter&FromDate={DateTime.UtcNow.AddDays(-2):yyyy-MM-dd}&StatusFilter=success"));
    }

    private async Task SaveChannelAsync(HttpClient client, string handler, Dictionary<string, string> fields)
    {
        var response = await AppFactory.PostFormAsync(client, $"/Settings/Notifications?handler={handler}", fields, "/Settings/Notifications");
        // A redirect means the channel was accepted and saved.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
    }

    private async Task<T> StoredAsync<T>(string channel) where T : class, new()
    {
        // A new scope per read, since the store is resolved from a scope.
        using var scope = _app.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<INotificationSettingsStore>().GetAsync<T>(channel);
    }

    [Fact]
    public async Task Notification_settings_are_stored_encrypted_and_a_blank_secret_keeps_the_stored_one()
    {
        var client = await _app.AdminClientAsync();
        // Each secret and host carries a marker the at-rest check below searches for.
        await SaveChannelAsync(client, "SaveEmail", new() { ["Email.Host"] = "smtp.example", ["Email.Port"] = "25", ["Email.Password"] = "smtp-s3cret", ["EmailRecipientsCsv"] = "a@x, ,b@x" });
        await SaveChannelAsync(client, "SaveTeams", new() { ["Teams.WebhookUrl"] = "https://teams.example/hook-s3cret" });
        await SaveChannelAsync(client, "SavePagerDuty", new() { ["PagerDuty.RoutingKey"] = "rk-s3cret" });

        var atRest = await _app.WithStoreAsync(db => db.NotificationConfigEntries.Select(e => e.EncryptedJson).ToListAsync());
        // Neither secrets nor the host show up in any stored entry, so the whole settings object
        // is stored encrypted, not just its secret fields.
        Assert.DoesNotContain(atRest, json => json.Contains("s3cret") || json.Contains("smtp.example"));

        // Saved again with the secrets left blank, as the form shows them.
        await SaveChannelAsync(client, "SaveEmail", new() { ["Email.Host"] = "smtp2.example", ["Email.Port"] = "25", ["Email.Password"] = "", ["EmailRecipientsCsv"] = "c@x" });
        // Teams is switched off while its webhook field is left blank.
        await SaveChannelAsync(client, "SaveTeams", new() { ["Teams.Enabled"] = "false", ["Teams.WebhookUrl"] = "" });
        // A blank events URL is posted along with the blank routing key.
        await SaveChannelAsync(client, "SavePagerDuty", new() { ["PagerDuty.RoutingKey"] = "", ["PagerDuty.EventsUrl"] = "" });

        var email = await StoredAsync<EmailSettings>("Email");
        // The host takes the new value while the blank password keeps the stored one.
        Assert.Equal(("smtp2.example", "smtp-s3cret"), (email.Host, email.Password));
        // The recipients are replaced by the new list, not merged with the old one.
        Assert.Equal(new[] { "c@x" }, email.DefaultRecipients);
        var teams = await StoredAsync<TeamsSettings>("Teams");
        // The webhook survives the blank field although Teams is now disabled.
        Assert.Equal((false, "https://teams.example/hook-s3cret"), (teams.Enabled, teams.WebhookUrl));
        var pagerDuty = await StoredAsync<PagerDutySettings>("PagerDuty");
        // The blank events URL falls back to PagerDutySettings.DefaultEventsUrl.
        Assert.Equal(("rk-s3cret", PagerDutySettings.DefaultEventsUrl), (pagerDuty.RoutingKey, pagerDuty.EventsUrl));
        // The settings page never echoes a stored secret.
        Assert.DoesNotContain("s3cret", await client.GetStringAsync("/Settings/Notifications"));
    }

    [Fact]
    public async Task Teams_and_pager_duty_tests_post_to_the_configured_receiver()
    {
        // A port nothing else holds, so the listener can take it.
        var port = FreePort();
        using var receiver = new HttpListener();
        receiver.Prefixes.Add($"http://127.0.0.1:{port}/");
        receiver.Start();
        var client = await _app.AdminClientAsync();
        await SaveChannelAsync(client, "SaveTeams", new() { ["Teams.WebhookUrl"] = $"http://127.0.0.1:{port}/teams" });
        await SaveChannelAsync(client, "SavePagerDuty", new() { ["PagerDuty.RoutingKey"] = "rk-test", ["PagerDuty.EventsUrl"] = $"http://127.0.0.1:{port}/v2/enqueue" });

        // Answers as the services do: Teams 200 "1", PagerDuty 202 with JSON.
        async Task<(string Path, JsonElement Body)> ReceiveAsync(int status, string answer)
        {
            // Takes one request, answers it with the given status and body, and returns the path
            // and parsed JSON body.
            var context = await receiver.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            var body = JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement;
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer));
            context.Response.Close();
            return (context.Request.Url!.AbsolutePath, body);
        }

        // Started but not awaited: the handler waits for the receiver's answer, so awaiting first
        // would block before the post is sent; awaiting after the post collects what arrived.
        var teamsPost = ReceiveAsync(200, "1");
        await AppFactory.PostFormAsync(client, "/Settings/Notifications?handler=TestTeams", new(), "/Settings/Notifications");
        var (teamsPath, card) = await teamsPost;
        // The Teams post goes to the configured path as a MessageCard.
        Assert.Equal(("/teams", "MessageCard"), (teamsPath, card.GetProperty("@type").GetString()));
        Assert.StartsWith("Teams test message sent", await StatusAsync(client, "/Settings/Notifications"));

        var pagerDutyPost = ReceiveAsync(202, "{\"status\":\"success\",\"message\":\"Event processed\",\"dedup_key\":\"x\"}");
        await AppFactory.PostFormAsync(client, "/Settings/Notifications?handler=TestPagerDuty", new(), "/Settings/Notifications");
        var (pagerDutyPath, pagerDutyEvent) = await pagerDutyPost;
        // The PagerDuty event carries the saved routing key, a trigger action and info severity.
        Assert.Equal(("/v2/enqueue", "rk-test", "trigger", "info"), (pagerDutyPath, pagerDutyEvent.GetProperty("routing_key").GetString(),
            pagerDutyEvent.GetProperty("event_action").GetString(), pagerDutyEvent.GetProperty("payload").GetProperty("severity").GetString()));
        Assert.StartsWith("Test event sent to PagerDuty", await StatusAsync(client, "/Settings/Notifications"));

        // Last() is the newest row, since earlier tests in the shared store may have written the
        // same action.
        Assert.True((await AuditAsync("NotificationSettings.TestTeams")).Last().Success);
        Assert.True((await AuditAsync("NotificationSettings.TestPagerDuty")).Last().Success);
    }

    [Fact]
    public async Task Test_email_reports_failure_when_the_smtp_host_does_not_answer()
    {
        var client = await _app.AdminClientAsync();
        // The SMTP port comes from FreePort, so nothing answers there and sending fails.
        await SaveChannelAsync(client, "SaveEmail", new()
        {
            ["Email.Host"] = "127.0.0.1", ["Email.Port"] = FreePort().ToString(), ["Email.UseSsl"] = "false",
            ["Email.FromAddress"] = "monitor@localhost", ["EmailRecipientsCsv"] = "ops@localhost",
        });

        await AppFactory.PostFormAsync(client, "/Settings/Notifications?handler=TestEmail", new() { ["TestEmailRecipient"] = "" }, "/Settings/Notifications");

        // The failure shows in the danger status line starting with "Test failed: ".
        Assert.Contains("alert-danger\" id=\"statusMessage\">Test failed: ", await client.GetStringAsync("/Settings/Notifications"));
        var audit = (await AuditAsync("NotificationSettings.TestEmail")).Last();
        Assert.False(audit.Success);
        // The failed audit row carries the failure's details.
        Assert.NotEmpty(audit.Details!);
    }

    /// <summary>A port nothing listens on (taken from the system, then let go).</summary>
    private static int FreePort()
    {
        // Binding to port 0 lets the system pick a free port; stopping the listener releases it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static async Task<string> UsersMessageAsync(HttpClient client, string handler, Dictionary<string, string> fields)
    {
        var response = await AppFactory.PostFormAsync(client, $"/Settings/Users?handler={handler}", fields, "/Settings/Users");
        // The Users page answers its posts with the page itself, so the message is read from this
        // response; no match yields an empty string.
        var match = UsersMessage().Match(await response.Content.ReadAsStringAsync());
        return WebUtility.HtmlDecode(match.Groups[1].Value);
    }

    /// <summary>
    /// Captures the text of the success or error message element up to the first tag.
    /// </summary>
    [GeneratedRegex("id=\"(?:successMessage|errorMessage)\">([^<]*)<")]
    private static partial Regex UsersMessage();

    private async Task<string> UserIdAsync(string userName) =>
        await _app.WithStoreAsync(db => db.Users.Where(u => u.UserName == userName).Select(u => u.Id).SingleAsync());

    [Fact]
    public async Task A_created_user_signs_in_with_the_password_a_reset_hands_out()
    {
        var client = await _app.AdminClientAsync();
        // A user created without admin rights.
        Assert.Equal("User 'carol@localhost' created.", await UsersMessageAsync(client, "Create",
            new() { ["userName"] = "carol@localhost", ["email"] = "carol@localhost", ["password"] = "carol-pass1!", ["isAdmin"] = "false" }));
        var carol = await UserIdAsync("carol@localhost");
        // A non-admin user is given the Viewer role.
        Assert.Equal("Viewer", await _app.WithStoreAsync(db => db.UserRoles.Where(r => r.UserId == carol).Join(db.Roles, r => r.RoleId, r => r.Id, (_, r) => r.Name).SingleAsync()));

        var message = await UsersMessageAsync(client, "ResetPassword", new() { ["userId"] = carol });
        // The new password is the text after the prefix up to the first whitespace.
        var newPassword = Regex.Match(message, "^New password for carol@localhost: (\\S+) ").Groups[1].Value;

        // The old password no longer works: the sign-in page comes back with 200 instead of
        // redirecting.
        Assert.Equal(HttpStatusCode.OK, (await AppFactory.SignInAsync(_app.Client(), "carol@localhost", "carol-pass1!")).StatusCode);
        // A redirect means signing in with the handed-out password succeeded.
        Assert.Equal(HttpStatusCode.Redirect, (await AppFactory.SignInAsync(_app.Client(), "carol@localhost", newPassword)).StatusCode);
        Assert.Single(await AuditAsync("UserCreated"), a => a.Target == "carol@localhost");
        Assert.Single(await AuditAsync("UserPasswordReset"), a => a.Target == "carol@localhost");
    }

    [Fact]
    public async Task The_last_admin_is_neither_demoted_nor_deleted()
    {
        var admin = await _app.AdminClientAsync();
        var adminId = await UserIdAsync(AppFactory.AdminUser);
        // The admin is the only administrator at this point, so demoting it is refused.
        Assert.Equal("Cannot demote the last administrator.", await UsersMessageAsync(admin, "ToggleAdmin", new() { ["userId"] = adminId }));
        // The admin is also the last administrator, but the reported refusal is the one about
        // deleting the signed-in account.
        Assert.Equal("You cannot delete the account you're signed in with.", await UsersMessageAsync(admin, "Delete", new() { ["userId"] = adminId }));

        // A second admin, signed in, is demoted; the session still carries the admin role.
        await UsersMessageAsync(admin, "Create", new() { ["userName"] = "dave@localhost", ["email"] = "dave@localhost", ["password"] = "dave-pass1!", ["isAdmin"] = "true" });
        // A separate client, so the second admin has its own session.
        var dave = _app.Client();
        await AppFactory.SignInAsync(dave, "dave@localhost", "dave-pass1!");
        // Demoted in the store while its session, signed in before the demotion, still carries the
        // admin role.
        Assert.Equal("dave@localhost is now a Viewer.", await UsersMessageAsync(admin, "ToggleAdmin", new() { ["userId"] = await UserIdAsync("dave@localhost") }));

        // That stale admin session can still reach Delete; the refusal comes because the target is
        // now the last administrator.
        Assert.Equal("Cannot delete the last administrator.", await UsersMessageAsync(dave, "Delete", new() { ["userId"] = adminId }));
        // The admin account is still in the store.
        Assert.True(await _app.WithStoreAsync(db => db.Users.AnyAsync(u => u.Id == adminId)));
    }
}

/// <summary>
/// The product licence, loaded at start and uploaded on its page. The public key is made here and
/// its private half thrown away, so no file validates: the checks under test are the refusals.
/// </summary>
public class LicenseTests
{
    /// <summary>
    /// Generated once per test run and shared by every App this class builds.
    /// </summary>
    private static readonly string PublicKey = NewPublicKey();

    private static string NewPublicKey()
    {
        using var rsa = RSA.Create(2048);
        return Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
    }

    /// <summary>The app with the public key and a licence file of its own.</summary>
    private sealed class App : AppFactory
    {
        /// <summary>
        /// A unique temp path per App, so tests never see each other's licence files.
        /// </summary>
        public string LicenseFile { get; } = Path.Combine(Path.GetTempPath(), $"sshm-license-{Guid.NewGuid():N}.lic");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            // Settings override the app's configuration: the generated key and this App's own file
            // path.
            builder.UseSetting("Licensing:PublicKeyBase64", PublicKey);
            builder.UseSetting("Licensing:LicenseFilePath", LicenseFile);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Removes the licence file after the host is disposed; File.Delete does not throw when
            // no file was written.
            File.Delete(LicenseFile);
        }
    }

    /// <summary>
    /// "missing" and any other kind yield empty bytes.
    /// </summary>
    private static byte[] LicenceBytes(string kind) => kind switch
    {
        "malformed" => Encoding.UTF8.GetBytes("{\"payload\": \"not a licence"),
        // A well-formed envelope whose signature is not the key's.
        "tampered" => JsonSerializer.SerializeToUtf8Bytes(new
        {
            payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { customer = "Contoso", issued = "2026-01-01", expires = "2099-01-01", edition = "Enterprise", maxServers = 0 })),
            signature = Convert.ToBase64String(RandomNumberGenerator.GetBytes(256)),
        }),
        _ => Array.Empty<byte>(),
    };

    [Theory]
    [InlineData("missing", LicenseState.Missing, "No license file at")]
    [InlineData("malformed", LicenseState.Invalid, "License file is not valid JSON")]
    [InlineData("tampered", LicenseState.Tampered, "License signature does not match")]
    public async Task The_licence_file_is_checked_at_start(string kind, LicenseState state, string reason)
    {
        using var app = new App();
        // The "missing" case writes no file at all.
        if (kind != "missing") await File.WriteAllBytesAsync(app.LicenseFile, LicenceBytes(kind));

        // Read from the service right after start, without a request, so this is the state loaded
        // from the file.
        var current = app.Services.GetRequiredService<ILicenseService>().Current;

        Assert.Equal(state, current.State);
        Assert.StartsWith(reason, current.Reason);
        var page = await (await app.AdminClientAsync()).GetStringAsync("/settings/license");
        // The licence page shows the state's name in its status span.
        Assert.Contains($">{state}</span>", page);
    }

    [Fact]
    public async Task An_upload_that_is_empty_malformed_or_tampered_is_refused_and_not_installed()
    {
        using var app = new App();
        var client = await app.AdminClientAsync();
        async Task<string> UploadAsync(string kind)
        {
            // A multipart upload, so the antiforgery token travels as a form field next to the
            // file.
            using var form = new MultipartFormDataContent
            {
                { new StringContent(await AppFactory.TokenAsync(client, "/settings/license")), "__RequestVerificationToken" },
                { new ByteArrayContent(LicenceBytes(kind)), "LicenseFile", "license.lic" },
            };
            var html = await (await client.PostAsync("/settings/license", form)).Content.ReadAsStringAsync();
            // The status card keeps showing the licence in force, not the refused upload.
            Assert.Contains(">Missing</span>", html);
            // Pulls the danger alert's text, trimmed of surrounding whitespace, and decodes its
            // entities.
            return WebUtility.HtmlDecode(Regex.Match(html, "alert-danger[^>]*>\\s*([^<]*?)\\s*<").Groups[1].Value);
        }

        // An empty file counts as no file picked.
        Assert.Equal("Please pick a license file.", await UploadAsync("missing"));
        Assert.StartsWith("License could not be installed: License file is not valid JSON", await UploadAsync("malformed"));
        Assert.StartsWith("License could not be installed: License signature does not match", await UploadAsync("tampered"));

        // No refused upload wrote the licence file.
        Assert.False(File.Exists(app.LicenseFile));
        Assert.Equal(LicenseState.Missing, app.Services.GetRequiredService<ILicenseService>().Current.State);
        using var scope = app.Services.CreateScope();
        var rejected = await scope.ServiceProvider.GetRequiredService<MonitoringDbContext>().AuditLog
            .Where(a => a.Action == "LicenseInstallRejected").ToListAsync();
        // Two rejected rows, for the malformed and tampered uploads; the empty upload adds none.
        Assert.Equal(2, rejected.Count);
        Assert.All(rejected, a => Assert.False(a.Success));
    }
}
