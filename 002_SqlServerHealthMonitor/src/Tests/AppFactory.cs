using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>
/// The app as Program.cs builds it, on a SQLite store in a folder of its own, with the first
/// admin from settings and the live poll and the blocking collection held back (a test runs a pass itself).
/// </summary>
public partial class AppFactory : WebApplicationFactory<Program>
{
    public const string AdminUser = "admin@localhost";
    public const string AdminPassword = "first-admin1!";

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "sshm-tests-" + Guid.NewGuid().ToString("N"));
    private readonly Action<IServiceCollection>? _services;

    public AppFactory() { }

    protected AppFactory(Action<IServiceCollection> services) => _services = services;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("DataFolder", _folder);
        builder.UseSetting("Store:Provider", "Sqlite");
        builder.UseSetting("InitialAdmin:Password", AdminPassword);
        builder.UseSetting("Encryption:Key", Convert.ToBase64String(new byte[32]));
        builder.UseSetting("BlockingMonitoring:Enabled", "false");
        builder.UseSetting("IndexScan:Enabled", "false"); // no scheduled index scans either
        builder.ConfigureTestServices(services =>
        {
            // The live poll and the cleanup run a pass at start, which would race what a test
            // adds; tests run passes themselves.
            services.Remove(services.Single(d => d.ImplementationType == typeof(LiveMonitoringBackgroundService)));
            services.Remove(services.Single(d => d.ImplementationType == typeof(DataCleanupService)));
            _services?.Invoke(services);
        });
    }

    /// <summary>Runs work on the app's store, in a scope of its own.</summary>
    public async Task<T> WithStoreAsync<T>(Func<MonitoringDbContext, Task<T>> work)
    {
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<MonitoringDbContext>());
    }

    public HttpClient Client() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>Signs in through the sign-in page; returns the response to the sign-in post.</summary>
    public static async Task<HttpResponseMessage> SignInAsync(HttpClient client, string user, string password) =>
        await PostFormAsync(client, "/Identity/Account/Login", new()
        {
            ["Input.Email"] = user,
            ["Input.Password"] = password,
            ["Input.RememberMe"] = "false",
        });

    public async Task<HttpClient> AdminClientAsync()
    {
        var client = Client();
        var response = await SignInAsync(client, AdminUser, AdminPassword);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return client;
    }

    /// <summary>Reads the antiforgery token from the page's form, then posts the fields with it.</summary>
    public static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string url, Dictionary<string, string> fields, string? formPage = null)
    {
        fields["__RequestVerificationToken"] = await TokenAsync(client, formPage ?? url);
        return await client.PostAsync(url, new FormUrlEncodedContent(fields));
    }

    public static async Task<string> TokenAsync(HttpClient client, string page)
    {
        var html = await client.GetStringAsync(page);
        return TokenField().Match(html).Groups[1].Value;
    }

    [GeneratedRegex("name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"")]
    private static partial Regex TokenField();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }
}

/// <summary>The app, plus the SQL Server stand-in on the shipped data files, started in this process.</summary>
public class StandInApp : AppFactory
{
    public StandIn StandIn { get; } = new();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        StandIn.Dispose();
    }
}

/// <summary>Live reads that give the health reading only; a test's fake says what it reads.</summary>
public abstract class HealthReadingFake : ISqlServerMonitoringService
{
    public abstract Task<DatabaseHealthMetrics> GetHealthMetricsAsync(string connectionString, bool includeSlowQueries = true, bool includeFragmentation = false);

    public Task<List<DatabaseSize>> GetDatabaseSizesAsync(string connectionString) => throw new NotSupportedException();
    public Task<List<AlertInfo>> GetAlertsAsync(DatabaseHealthMetrics metrics) => throw new NotSupportedException();
    public Task<SqlServerMonitoringService.QueryParameterExtractionResult> GetQueryParameterValuesAsync(string connectionString, string queryHash) => throw new NotSupportedException();
    public Task<List<WaitStatistic>> GetWaitStatsDeltaAsync(string connectionString, int sampleSeconds, bool excludeIdleWaits) => throw new NotSupportedException();
    public Task<List<WaitingTaskInfo>> GetCurrentlyWaitingTasksAsync(string connectionString, bool excludeIdleWaits) => throw new NotSupportedException();
    public Task<List<QueryAnalysis.Core.Models.ActiveQueryInfo>> GetActiveExpensiveQueriesAsync(string connectionString, long minElapsedMs, long minCpuMs, bool includeSystemSessions) => throw new NotSupportedException();
}
