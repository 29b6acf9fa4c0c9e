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
Directory.CreateDirectory(dataFolder);

using (var startupLoggers = LoggerFactory.Create(logging => logging.AddConsole()))
{
    var certificate = HttpsBootstrap.EnsureCertificate(Path.Combine(dataFolder, "certs"), startupLoggers.CreateLogger("HttpsBootstrap"));
    builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
}

// The app's own store: SQL Server with migrations by default; "Store:Provider" = "Sqlite" puts
// the same model on SQLite, with the schema made from the model.
var useSqlite = string.Equals(config["Store:Provider"], "Sqlite", StringComparison.OrdinalIgnoreCase);
var storeConnection = useSqlite
    ? config["Store:SqliteConnection"] is { Length: > 0 } sqlite ? sqlite : $"Data Source={Path.Combine(dataFolder, "monitoring.db")};Default Timeout=30"
    : config.GetConnectionString("MonitoringDb") ?? throw new InvalidOperationException("ConnectionStrings:MonitoringDb is not set.");
builder.Services.AddDbContext<MonitoringDbContext>(options =>
{
    if (useSqlite) options.UseSqlite(storeConnection);
    else options.UseSqlServer(storeConnection);
});

builder.Services.AddDefaultIdentity<ApplicationUser>(options =>
    {
        // The Users page suggests 8 lowercase letters, a digit and '!', so no upper case is
        // demanded.
        options.Password.RequireUppercase = false;
        options.Password.RequiredLength = 8;
        options.SignIn.RequireConfirmedAccount = false;
    })
    .AddRoles<IdentityRole>()
    .AddEntityFrameworkStores<MonitoringDbContext>();

builder.Services.AddDataProtection()
    .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataFolder, "keys")))
    .SetApplicationName("SqlServerHealthMonitor");
builder.Services.AddAntiforgery(options => options.HeaderName = "X-CSRF-TOKEN");
builder.Services.AddLocalization();
builder.Services.AddRazorPages()
    .AddMvcOptions(options => options.Filters.Add(new SelectedServerStickyFilter()));
builder.Services.AddControllers();
builder.Services.AddHttpContextAccessor();

// Settings, each from its section.
builder.Services.Configure<MonitoringSettings>(config.GetSection("Monitoring"));
builder.Services.Configure<DashboardSettings>(config.GetSection("Dashboard"));
builder.Services.Configure<IndexScanSettings>(config.GetSection("IndexScan"));

// Services: the dashboard cache and the cipher hold state or keys for the whole process.
builder.Services.AddSingleton<IDashboardCacheService, DashboardCacheService>();
builder.Services.AddSingleton<IFixedKeyCipher, FixedKeyCipher>();
builder.Services.AddSingleton<IHelpService, HelpService>();
builder.Services.AddSingleton<NotificationSecretProtector>();
builder.Services.AddSingleton<INotificationSecretProtector>(sp => sp.GetRequiredService<NotificationSecretProtector>());
builder.Services.AddSingleton<IConnectionStringProtector>(sp => sp.GetRequiredService<NotificationSecretProtector>());
builder.Services.AddScoped<IAuditLogger, AuditLogger>();
builder.Services.AddScoped<ISqlServerMonitoringService, SqlServerMonitoringService>();
builder.Services.AddScoped<IMultiServerService, MultiServerService>();
builder.Services.AddScoped<IHistoricalDataService, HistoricalDataService>();
builder.Services.AddScoped<IIndexMonitoringService, IndexMonitoringService>();
builder.Services.AddScoped<IIndexScanService, IndexScanService>();
builder.Services.AddScoped<IAlertingService, AlertingService>();
builder.Services.AddScoped<IBaselineService, BaselineService>();
builder.Services.AddScoped<ICloudCompatibilityService, CloudCompatibilityService>();
builder.Services.AddScoped<ICapacityPlanningService, CapacityPlanningService>();
builder.Services.AddScoped<INotificationService, NotificationService>();
builder.Services.AddScoped<INotificationSettingsStore, NotificationSettingsStore>();
builder.Services.AddScoped<IEmailSender, EmailSender>();
builder.Services.AddHttpClient<ITeamsSender, TeamsSender>();
builder.Services.AddHttpClient<IPagerDutySender, PagerDutySender>();

// Background work.
builder.Services.AddHostedService<LiveMonitoringBackgroundService>();
builder.Services.AddHostedService<IndexScanBackgroundService>();

var app = builder.Build();

await InitializeStoreAsync(app.Services, useSqlite, config);

app.UseExceptionHandler("/Error");
app.UseRequestLocalization(options =>
{
    // NotificationCulture names the languages; German is the default.
    options.SetDefaultCulture(NotificationCulture.Fallback)
        .AddSupportedCultures(NotificationCulture.Supported)
        .AddSupportedUICultures(NotificationCulture.Supported);
});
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
    using var scope = services.CreateScope();
    var db = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
    var logger = scope.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger("Startup");
    if (useSqlite)
    {
        await db.Database.EnsureCreatedAsync();
        // Background services write at the same time as requests: WAL lets readers go on while
        // one writer works, and the connection's Default Timeout waits out a busy database.
        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;");
    }
    else
    {
        await db.Database.MigrateAsync();
    }

    var roles = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
    foreach (var role in new[] { ApplicationRoles.Admin, ApplicationRoles.Viewer })
        if (!await roles.RoleExistsAsync(role))
            await roles.CreateAsync(new IdentityRole(role));

    var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
    if (await users.Users.AnyAsync()) return;

    // The sign-in page asks for an e-mail address, so the first admin's user name is one.
    var userName = config["InitialAdmin:UserName"] ?? "admin@localhost";
    var password = config["InitialAdmin:Password"];
    if (string.IsNullOrEmpty(password))
    {
        logger.LogError("No user exists and InitialAdmin:Password is not set: no one can sign in until it is.");
        return;
    }
    var admin = new ApplicationUser { UserName = userName, Email = userName, EmailConfirmed = true };
    var created = await users.CreateAsync(admin, password);
    if (!created.Succeeded)
    {
        logger.LogError("The first admin {UserName} could not be created: {Errors}", userName,
            string.Join("; ", created.Errors.Select(e => e.Description)));
        return;
    }
    await users.AddToRoleAsync(admin, ApplicationRoles.Admin);
    logger.LogWarning("Created the first admin {UserName} from InitialAdmin settings.", userName);
}

/// <summary>Lets the tests start the app through WebApplicationFactory.</summary>
public partial class Program;
