/*
 * Sets up and starts the web app. It resolves a data folder, obtains an HTTPS certificate, and
 * picks SQL Server or SQLite for the store. It then registers Identity, data protection, settings,
 * services and background services. Before the first request, it prepares the store and loads the
 * licence. Store setup finishes before app.Run, and app.Run is where the hosted services start, so
 * they begin only after tables, roles and any first admin exist.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using SqlServerHealthMonitor.Services.Extensions;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;

// Everything the app writes for itself (certificate, data-protection keys, a SQLite store)
// lives under one folder.
var dataFolder = Path.GetFullPath(config["DataFolder"] ?? "App_Data", builder.Environment.ContentRootPath);
// A relative DataFolder is resolved against the content root. For example, the default "App_Data"
// becomes ContentRoot/App_Data. The folder must exist before the certs, keys and SQLite paths
// below it are used.
Directory.CreateDirectory(dataFolder);

// The app's own logging is not built yet, so a throwaway console logger serves the certificate
// step. The certificate itself outlives the using block through the Kestrel callback.
using (var startupLoggers = LoggerFactory.Create(logging => logging.AddConsole()))
{
    var certificate = HttpsBootstrap.EnsureCertificate(Path.Combine(dataFolder, "certs"), startupLoggers.CreateLogger("HttpsBootstrap"));
    // Applies to every HTTPS endpoint that has no certificate of its own.
    builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
}

// The app's own store: SQL Server with migrations by default; "Store:Provider" = "Sqlite" puts
// the same model on SQLite, with the schema made from the model.
var useSqlite = string.Equals(config["Store:Provider"], "Sqlite", StringComparison.OrdinalIgnoreCase);
// For SQLite, a non-empty Store:SqliteConnection wins; otherwise the store is monitoring.db in the
// data folder. For SQL Server, a missing MonitoringDb string stops startup with an exception. It
// is not read at all when SQLite is chosen.
var storeConnection = useSqlite
    ? config["Store:SqliteConnection"] is { Length: > 0 } sqlite ? sqlite : $"Data Source={Path.Combine(dataFolder, "monitoring.db")};Default Timeout=30"
    : config.GetConnectionString("MonitoringDb") ?? throw new InvalidOperationException("ConnectionStrings:MonitoringDb is not set.");
builder.Services.AddDbContext<MonitoringDbContext>(options =>
{
    if (useSqlite) options.UseSqlite(storeConnection);
    else options.UseSqlServer(storeConnection);
});

// Users and roles are kept in the same MonitoringDbContext as the monitoring data.
builder.Services.AddDefaultIdentity<ApplicationUser>(options =>
    {
        // The Users page suggests 8 lowercase letters, a digit and '!', so no upper case is
        // demanded.
        options.Password.RequireUppercase = false;
        options.Password.RequiredLength = 8;
        // Users can sign in without confirming their e-mail address.
        options.SignIn.RequireConfirmedAccount = false;
    })
    .AddRoles<IdentityRole>()
    .AddEntityFrameworkStores<MonitoringDbContext>();

// Keys are stored under the data folder, so sign-in cookies and antiforgery tokens stay valid
// across restarts. The fixed application name keeps the key ring's purpose the same wherever the
// app runs.
builder.Services.AddDataProtection()
    .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataFolder, "keys")))
    .SetApplicationName("SqlServerHealthMonitor");
// Script posts, such as the index health page's JSON posts, send the antiforgery token in this
// header instead of a form field.
builder.Services.AddAntiforgery(options => options.HeaderName = "X-CSRF-TOKEN");
builder.Services.AddLocalization();
// Registered globally, so the filter runs for every Razor page.
builder.Services.AddRazorPages()
    .AddMvcOptions(options => options.Filters.Add(new SelectedServerStickyFilter()));
builder.Services.AddControllers();
builder.Services.AddHttpContextAccessor();

// Settings, each from its section.
builder.Services.Configure<MonitoringSettings>(config.GetSection("Monitoring"));
builder.Services.Configure<DashboardSettings>(config.GetSection("Dashboard"));
builder.Services.Configure<BlockingMonitoringSettings>(config.GetSection("BlockingMonitoring"));
builder.Services.Configure<LicensingOptions>(config.GetSection("Licensing"));
builder.Services.Configure<BackupMonitoringSettings>(config.GetSection("BackupMonitoring"));
builder.Services.Configure<OsMetricsSettings>(config.GetSection("OsMetrics"));
builder.Services.Configure<ErrorLogMonitoringSettings>(config.GetSection("ErrorLogMonitoring"));
builder.Services.Configure<QueryStoreSettings>(config.GetSection("QueryStore"));
builder.Services.Configure<PlanRegressionSettings>(config.GetSection("PlanRegression"));
builder.Services.Configure<LicenseCostSettings>(config.GetSection("LicenseCost"));
builder.Services.Configure<ChangeTrackingSettings>(config.GetSection("ChangeTracking"));
builder.Services.Configure<LoginActivitySettings>(config.GetSection("LoginActivity"));
builder.Services.Configure<IndexScanSettings>(config.GetSection("IndexScan"));

// Services. Singletons hold state, keys or loaded content for the whole process.
builder.Services.AddSingleton<IDashboardCacheService, DashboardCacheService>();
builder.Services.AddSingleton<IFixedKeyCipher, FixedKeyCipher>();
builder.Services.AddSingleton<IHelpService, HelpService>();
// Each server's session counters from its last login-activity capture.
builder.Services.AddSingleton<LoginActivityStateStore>();
builder.Services.AddSingleton<NotificationSecretProtector>();
// Both interfaces resolve the one concrete singleton, so secrets and connection strings are
// protected by the same instance.
builder.Services.AddSingleton<INotificationSecretProtector>(sp => sp.GetRequiredService<NotificationSecretProtector>());
builder.Services.AddSingleton<IConnectionStringProtector>(sp => sp.GetRequiredService<NotificationSecretProtector>());
// The licence state lives in the service between reloads.
builder.Services.AddSingleton<ILicenseService, LicenseService>();
// Scoped services get one instance per scope. This lets them share that scope's
// MonitoringDbContext, as BaselineService does through its constructor.
builder.Services.AddScoped<IAuditLogger, AuditLogger>();
builder.Services.AddScoped<ISqlServerMonitoringService, SqlServerMonitoringService>();
builder.Services.AddScoped<IMultiServerService, MultiServerService>();
builder.Services.AddScoped<IHistoricalDataService, HistoricalDataService>();
builder.Services.AddScoped<IBlockingMonitoringService, BlockingMonitoringService>();
builder.Services.AddScoped<IDeadlockParserService, DeadlockParserService>();
builder.Services.AddScoped<IAgentJobService, AgentJobService>();
builder.Services.AddScoped<IIndexMonitoringService, IndexMonitoringService>();
builder.Services.AddScoped<IIndexScanService, IndexScanService>();
builder.Services.AddScoped<IAlertingService, AlertingService>();
builder.Services.AddScoped<IBaselineService, BaselineService>();
builder.Services.AddScoped<ICloudCompatibilityService, CloudCompatibilityService>();
builder.Services.AddScoped<IStorageMonitoringService, StorageMonitoringService>();
builder.Services.AddScoped<ITempDbMonitoringService, TempDbMonitoringService>();
builder.Services.AddScoped<IBackupMonitoringService, BackupMonitoringService>();
builder.Services.AddScoped<IWmiCollectorService, WmiCollectorService>();
builder.Services.AddScoped<IErrorLogService, ErrorLogService>();
builder.Services.AddScoped<IErrorLogHarvestService, ErrorLogHarvestService>();
builder.Services.AddScoped<IErrorLogCorrelationService, ErrorLogCorrelationService>();
builder.Services.AddScoped<ICapacityPlanningService, CapacityPlanningService>();
builder.Services.AddScoped<IQueryStoreService, QueryStoreService>();
builder.Services.AddScoped<QueryAnalysis.Core.Services.IQueryAnalysisService, QueryAnalysis.Core.Services.QueryAnalysisService>();
builder.Services.AddScoped<IPlanRegressionDetectionService, PlanRegressionDetectionService>();
builder.Services.AddScoped<ILicenseOptimizationService, LicenseOptimizationService>();
builder.Services.AddScoped<INotificationService, NotificationService>();
builder.Services.AddScoped<INotificationSettingsStore, NotificationSettingsStore>();
builder.Services.AddScoped<IEmailSender, EmailSender>();
builder.Services.AddSingleton<IReportRenderer, ReportRenderer>();
builder.Services.AddScoped<IScheduledReportService, ScheduledReportService>();
builder.Services.AddScoped<IChangeTrackingService, ChangeTrackingService>();
builder.Services.AddScoped<ILoginActivityService, LoginActivityService>();
// Typed clients: each sender gets an HttpClient from the client factory.
builder.Services.AddHttpClient<ITeamsSender, TeamsSender>();
builder.Services.AddHttpClient<IPagerDutySender, PagerDutySender>();

// Background work.
builder.Services.AddHostedService<LiveMonitoringBackgroundService>();
builder.Services.AddHostedService<DataCleanupService>();
builder.Services.AddHostedService<InfrastructureSnapshotService>();
builder.Services.AddHostedService<BlockingMonitoringBackgroundService>();
builder.Services.AddHostedService<ErrorLogHarvestBackgroundService>();
builder.Services.AddHostedService<QueryStoreCollectionBackgroundService>();
builder.Services.AddHostedService<PlanRegressionDetectionBackgroundService>();
builder.Services.AddHostedService<LicenseAssessmentBackgroundService>();
builder.Services.AddHostedService<ChangeTrackingBackgroundService>();
builder.Services.AddHostedService<LoginActivityBackgroundService>();
builder.Services.AddHostedService<IndexScanBackgroundService>();
builder.Services.AddHostedService<ScheduledReportDispatchService>();

var app = builder.Build();

// Runs before the licence reload and before any request, so the store's tables exist for both.
await InitializeStoreAsync(app.Services, useSqlite, config);
await app.Services.GetRequiredService<ILicenseService>().ReloadAsync();

// Unhandled exceptions are re-executed against the /Error page.
app.UseExceptionHandler("/Error");
// Each request's culture is taken from the supported list; a request that names none gets the
// fallback.
app.UseRequestLocalization(options =>
{
    // NotificationCulture names the languages; German is the default.
    options.SetDefaultCulture(NotificationCulture.Fallback)
        .AddSupportedCultures(NotificationCulture.Supported)
        .AddSupportedUICultures(NotificationCulture.Supported);
});
// Static files are answered before routing and before the sign-in and authorization checks.
app.UseStaticFiles();
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.MapRazorPages();
app.MapControllers();
app.Run();

// Creates or migrates the store, then the roles and, on a store without users, the first admin.
static async Task InitializeStoreAsync(IServiceProvider services, bool useSqlite, IConfiguration config)
{
    // The context and the Identity managers are scoped, so they need a scope outside any request.
    using var scope = services.CreateScope();
    var db = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
    var logger = scope.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger("Startup");
    if (useSqlite)
    {
        // Builds the schema from the model, and does nothing when the database already exists.
        await db.Database.EnsureCreatedAsync();
        // Background services write at the same time as requests: WAL lets readers go on while
        // one writer works, and the connection's Default Timeout waits out a busy database.
        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;");
    }
    else
    {
        // Applies pending migrations, and creates the database first when it is missing.
        await db.Database.MigrateAsync();
    }

    var roles = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
    // Only missing roles are created, so repeated startups leave existing ones untouched.
    foreach (var role in new[] { ApplicationRoles.Admin, ApplicationRoles.Viewer })
        if (!await roles.RoleExistsAsync(role))
            await roles.CreateAsync(new IdentityRole(role));

    var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
    // Any existing user, admin or not, ends the seeding here.
    if (await users.Users.AnyAsync()) return;

    // The sign-in page asks for an e-mail address, so the first admin's user name is one.
    var userName = config["InitialAdmin:UserName"] ?? "admin@localhost";
    var password = config["InitialAdmin:Password"];
    // Startup continues without a user, and the error is logged.
    if (string.IsNullOrEmpty(password))
    {
        logger.LogError("No user exists and InitialAdmin:Password is not set: no one can sign in until it is.");
        return;
    }
    // The user name doubles as the e-mail address, already marked confirmed.
    var admin = new ApplicationUser { UserName = userName, Email = userName, EmailConfirmed = true };
    var created = await users.CreateAsync(admin, password);
    // Fails, for example, when the password breaks the options set above. "password" is one such
    // case: besides length, Identity's defaults still demand a digit and a non-alphanumeric
    // character.
    if (!created.Succeeded)
    {
        logger.LogError("The first admin {UserName} could not be created: {Errors}", userName,
            string.Join("; ", created.Errors.Select(e => e.Description)));
        return;
    }
    await users.AddToRoleAsync(admin, ApplicationRoles.Admin);
    // Logged as a warning so the creation of an account from settings stands out.
    logger.LogWarning("Created the first admin {UserName} from InitialAdmin settings.", userName);
}

/// <summary>Lets the tests start the app through WebApplicationFactory.</summary>
public partial class Program;
