/*
 * An Entity Framework Core context that holds ASP.NET Identity's tables alongside the monitoring,
 * alerting, scan, audit and reporting tables, all mapped with the fluent API in OnModelCreating.
 * That method first lets the Identity base class map its own tables. It then runs one static
 * Configure helper per area, each setting table names, keys, string lengths, required flags,
 * indexes and cascade rules for its entities. Between the server and alerting helpers it attaches
 * a value converter to SqlServerInstance.ConnectionString, but only when a protector was passed to
 * the constructor, so that is the only step that reads instance state. The DbSet properties
 * resolve through Set<T>(). OsVolumeSnapshot and QueryStoreSkip get no DbSet and are reached only
 * through their parent's collection.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Data;

/// <summary>
/// The application's own store: ASP.NET Identity plus the monitoring history, alerting,
/// index-scan, notification and report tables.
///
/// The configuration follows the model of the <c>AddAuditLog</c> migration
/// (Migrations/AddAuditLog.2.cs) and is kept provider-neutral: the same model runs on SQL Server
/// and on SQLite, so only lengths, precision, required flags, keys, indexes and relationships
/// are set here, never store types.
/// </summary>
public class MonitoringDbContext : IdentityDbContext<ApplicationUser>
{
    /// <summary>Length of <see cref="SqlServerInstance.Id"/> and of every ServerId column.</summary>
    private const int ServerIdLength = 50;

    /// <summary>
    /// Read only in OnModelCreating, where the converter lambdas capture it; null means no
    /// converter is added and connection strings pass through unchanged.
    /// </summary>
    private readonly IConnectionStringProtector? _connectionStringProtector;

    /// <param name="connectionStringProtector">Encrypts server connection strings as they are
    /// stored and decrypts them as they are read; without one they are stored as typed.</param>
    public MonitoringDbContext(DbContextOptions<MonitoringDbContext> options, IConnectionStringProtector? connectionStringProtector = null)
        : base(options)
    {
        // Not validated; a null here has the same effect as calling the constructor without the
        // argument.
        _connectionStringProtector = connectionStringProtector;
    }

    // Servers and history (AddAuditLog model)
    public DbSet<SqlServerInstance> SqlServerInstances => Set<SqlServerInstance>();
    /// <summary>
    /// Samples here are removed with their server through the cascade set in ConfigureHistory; the
    /// other history sets have no such link.
    /// </summary>
    public DbSet<PerformanceHistory> PerformanceHistories => Set<PerformanceHistory>();
    public DbSet<QueryPerformanceHistory> QueryPerformanceHistories => Set<QueryPerformanceHistory>();
    public DbSet<WaitStatisticsHistory> WaitStatisticsHistories => Set<WaitStatisticsHistory>();
    public DbSet<AvailabilityGroupStatus> AvailabilityGroupStatuses => Set<AvailabilityGroupStatus>();
    public DbSet<BackupHistory> BackupHistories => Set<BackupHistory>();
    public DbSet<DatabaseBackupStatus> DatabaseBackupStatuses => Set<DatabaseBackupStatus>();
    public DbSet<BlockingHistory> BlockingHistories => Set<BlockingHistory>();
    public DbSet<DeadlockHistory> DeadlockHistories => Set<DeadlockHistory>();
    /// <summary>
    /// Rows are unique per server, metric, weekday and hour, so inserting a second row for the same
    /// four values fails on save instead of adding a duplicate.
    /// </summary>
    public DbSet<MetricBaseline> MetricBaselines => Set<MetricBaseline>();
    public DbSet<StorageHistory> StorageHistories => Set<StorageHistory>();
    public DbSet<TempDbUsageHistory> TempDbUsageHistories => Set<TempDbUsageHistory>();

    // Alerting
    public DbSet<AlertRule> AlertRules => Set<AlertRule>();
    /// <summary>
    /// Backs the ActiveAlerts filter below. Each instance must point to an existing rule, and that
    /// rule cannot be deleted while the instance remains.
    /// </summary>
    public DbSet<AlertInstance> AlertInstances => Set<AlertInstance>();
    /// <summary>
    /// Silences are not linked to servers or rules by foreign keys, so deleting either leaves
    /// existing silences in place.
    /// </summary>
    public DbSet<AlertSilence> AlertSilences => Set<AlertSilence>();

    /// <summary>
    /// Open alerts: instances not yet resolved (<see cref="AlertInstance.IsActive"/>). Not a
    /// table; a filter over <see cref="AlertInstances"/> that can be composed further
    /// (Include, Where, FirstOrDefaultAsync, …).
    /// </summary>
    public IQueryable<AlertInstance> ActiveAlerts => AlertInstances.Where(a => a.IsActive);

    // Audit
    public DbSet<AuditLogEntry> AuditLog => Set<AuditLogEntry>();

    // Index scans
    public DbSet<IndexScanRun> IndexScanRuns => Set<IndexScanRun>();
    /// <summary>
    /// Rows belong to an IndexScanRun through ScanRunId and are deleted by the database when their
    /// run is deleted.
    /// </summary>
    public DbSet<IndexScanIndexResult> IndexScanIndexResults => Set<IndexScanIndexResult>();
    /// <summary>
    /// Same ownership as the results: a required ScanRunId with cascade delete from the run.
    /// </summary>
    public DbSet<IndexScanSkip> IndexScanSkips => Set<IndexScanSkip>();

    // Query Store collection
    public DbSet<QueryStoreCollectionRun> QueryStoreCollectionRuns => Set<QueryStoreCollectionRun>();
    /// <summary>
    /// Unlike the index-scan skips, QueryStoreSkip has no set here; skipped databases are reachable
    /// only through a run's Skips collection.
    /// </summary>
    public DbSet<QueryStoreRegression> QueryStoreRegressions => Set<QueryStoreRegression>();

    // Notifications, reports, host metrics
    public DbSet<NotificationConfigEntry> NotificationConfigEntries => Set<NotificationConfigEntry>();
    /// <summary>
    /// A null ServerId marks a report over every server, so filtering by one server's Id does not
    /// return those schedules.
    /// </summary>
    public DbSet<ServerReportSchedule> ServerReportSchedules => Set<ServerReportSchedule>();
    /// <summary>
    /// Volume rows have no set of their own; they are loaded through each snapshot's Volumes and
    /// are deleted with it.
    /// </summary>
    public DbSet<OsMetricSnapshot> OsMetricSnapshots => Set<OsMetricSnapshot>();

    // Error log harvest
    public DbSet<ErrorLogEvent> ErrorLogEvents => Set<ErrorLogEvent>();
    /// <summary>
    /// Keyed by a separate Id, with uniqueness on (ServerId, Source), whereas ChangeHarvestStates
    /// below uses ServerId itself as the key.
    /// </summary>
    public DbSet<ErrorLogHarvestState> ErrorLogHarvestStates => Set<ErrorLogHarvestState>();

    // Change tracking
    public DbSet<ServerChangeEvent> ServerChangeEvents => Set<ServerChangeEvent>();
    /// <summary>
    /// At most one row per server, because ServerId is the primary key.
    /// </summary>
    public DbSet<ChangeHarvestState> ChangeHarvestStates => Set<ChangeHarvestState>();
    public DbSet<ServerConfigBaseline> ServerConfigBaselines => Set<ServerConfigBaseline>();

    // Login activity
    public DbSet<LoginActivitySnapshot> LoginActivitySnapshots => Set<LoginActivitySnapshot>();
    public DbSet<LoginActivityBaseline> LoginActivityBaselines => Set<LoginActivityBaseline>();
    /// <summary>
    /// Rows carry their own ServerId and LoginName columns and are not tied by foreign key to
    /// snapshots or baselines.
    /// </summary>
    public DbSet<LoginAnomaly> LoginAnomalies => Set<LoginAnomaly>();

    // SQL Server licence assessments
    public DbSet<LicenseAssessment> LicenseAssessments => Set<LicenseAssessment>();
    public DbSet<LicenseFeatureBlocker> LicenseFeatureBlockers => Set<LicenseFeatureBlocker>();

    /// <summary>
    /// Builds the whole model in a fixed order: base Identity mapping, ApplicationUser, servers,
    /// the optional connection-string converter, then the remaining areas. By the same caching the
    /// comment below describes, if the first context instance built had no protector, the model has
    /// no converter at all, and later instances that do have one store connection strings as typed.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Identity tables (AspNetUsers, AspNetRoles, …) and their keys, indexes and cascades.
        base.OnModelCreating(modelBuilder);

        // Runs after the base call so it adds to the ApplicationUser mapping Identity has already
        // set up, rather than being replaced by it.
        ConfigureIdentity(modelBuilder);
        // Sets ConnectionString as required. The converter added just after applies to the same
        // property builder, so the required flag and the conversion both hold.
        ConfigureServers(modelBuilder);
        // EF builds the model once per process, so the converter keeps this first protector.
        if (_connectionStringProtector is { } protector)
            modelBuilder.Entity<SqlServerInstance>().Property(s => s.ConnectionString)
                .HasConversion(plain => protector.Protect(plain), stored => protector.Unprotect(stored));
        // The remaining helpers are static and take only the builder. Each one maps its own
        // entities, and only the converter step above depends on this instance.
        ConfigureAlerting(modelBuilder);
        ConfigureHistory(modelBuilder);
        ConfigureAudit(modelBuilder);
        ConfigureIndexScans(modelBuilder);
        ConfigureQueryStore(modelBuilder);
        ConfigureNotificationsAndReports(modelBuilder);
        ConfigureOsMetrics(modelBuilder);
        ConfigureErrorLog(modelBuilder);
        ConfigureChangeTracking(modelBuilder);
        ConfigureLoginActivity(modelBuilder);
        ConfigureLicenseAssessments(modelBuilder);
    }

    /// <summary>
    /// Only adds to the Identity mapping; table names, keys and the user columns come from
    /// IdentityDbContext.
    /// </summary>
    private static void ConfigureIdentity(ModelBuilder modelBuilder)
    {
        // ApplicationUser only adds CreatedAt (a required datetime by its CLR type); the Identity
        // columns are configured by the base class.
        modelBuilder.Entity<ApplicationUser>(b =>
        {
            b.Property(u => u.CreatedAt).IsRequired();
        });
    }

    /// <summary>
    /// SqlServerInstance's Id is the value every other ServerId column holds, which is why those
    /// columns share ServerIdLength.
    /// </summary>
    private static void ConfigureServers(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<SqlServerInstance>(b =>
        {
            b.ToTable("SqlServerInstances");
            // Application-generated GUID string; never generated by the database.
            b.HasKey(s => s.Id);
            // With ValueGeneratedNever, EF sends whatever Id the entity has. Code adding a server
            // must set it first, and adding two servers with the same Id fails on save.
            b.Property(s => s.Id).HasMaxLength(ServerIdLength).ValueGeneratedNever();
            b.Property(s => s.Name).IsRequired().HasMaxLength(100);
            b.Property(s => s.Description).IsRequired().HasMaxLength(500);
            // Required, but no length is set, so the column is unbounded (nvarchar(max) on SQL
            // Server, TEXT on SQLite) and stores whatever the converter returns in full.
            b.Property(s => s.ConnectionString).IsRequired();
            b.Property(s => s.Tags).IsRequired().HasMaxLength(1000);

            // A unique index makes a second server with an existing Name fail with a
            // DbUpdateException on save. Whether "Prod" and "prod" collide depends on the column
            // collation: the default SQL Server collation is case-insensitive, while SQLite
            // compares case-sensitively by default.
            b.HasIndex(s => s.Name).IsUnique();
            b.HasIndex(s => s.Environment);
            b.HasIndex(s => s.IsEnabled);
            b.HasIndex(s => s.Status);
        });
    }

    /// <summary>
    /// Configures rules, the alerts they raise and silences. Only AlertInstance has a foreign key,
    /// to its rule.
    /// </summary>
    private static void ConfigureAlerting(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AlertRule>(b =>
        {
            b.ToTable("AlertRules");
            b.HasKey(r => r.Id);
            b.Property(r => r.RuleName).IsRequired().HasMaxLength(100);
            b.Property(r => r.Description).IsRequired().HasMaxLength(500);
            // Condition is capped at 20 characters, so a longer value fails on SQL Server when
            // saved.
            b.Property(r => r.Condition).IsRequired().HasMaxLength(20);
            // The snapshot has this column required, but the Alerts page stores null on purpose
            // ("use the severity default channels") and NotificationChannelResolver treats null
            // that way, so the column must accept NULL.
            b.Property(r => r.NotificationChannels).HasMaxLength(1000);
            // Null = the rule applies to every server.
            b.Property(r => r.ServerId).HasMaxLength(ServerIdLength);

            // Rule names are unique, so creating or renaming a rule to an existing name is
            // rejected by the database.
            b.HasIndex(r => r.RuleName).IsUnique();
            b.HasIndex(r => r.IsEnabled);
            b.HasIndex(r => r.MetricType);
            // Rules with a null ServerId are all stored under the null key of this index.
            b.HasIndex(r => r.ServerId);
        });

        modelBuilder.Entity<AlertInstance>(b =>
        {
            b.ToTable("AlertInstances");
            b.HasKey(a => a.Id);
            // An alert always names its server, but there is no foreign key to SqlServerInstance,
            // so deleting a server does not remove its alerts on its own.
            b.Property(a => a.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            b.Property(a => a.AcknowledgedBy).HasMaxLength(100);
            // Required, so callers must store at least an empty string when there is no extra
            // data.
            b.Property(a => a.AdditionalData).IsRequired().HasMaxLength(2000);

            // Deleting a rule that still has instances fails; the instances go first
            // (MultiServerService.DeleteServerAsync deletes them before the rules).
            b.HasOne(a => a.AlertRule)
                .WithMany()
                .HasForeignKey(a => a.AlertRuleId)
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            // The foreign key column gets its own index, which keeps the restrict check and
            // lookups by rule from scanning the table.
            b.HasIndex(a => a.AlertRuleId);
            b.HasIndex(a => a.IsActive);
            b.HasIndex(a => a.ServerId);
            b.HasIndex(a => a.TriggeredAt);
            // Because IsActive leads this composite index, it can serve filters on IsActive alone
            // as well as on IsActive with AcknowledgedAt.
            b.HasIndex(a => new { a.IsActive, a.AcknowledgedAt });
        });

        // Silences need Reason and CreatedBy, while ServerId and AlertRuleId stay optional.
        modelBuilder.Entity<AlertSilence>(b =>
        {
            b.ToTable("AlertSilences");
            b.HasKey(s => s.Id);
            // Null ServerId / AlertRuleId are wildcards, so neither is a foreign key.
            b.Property(s => s.ServerId).HasMaxLength(ServerIdLength);
            // Required with no length, so the column is unbounded.
            b.Property(s => s.Reason).IsRequired();
            b.Property(s => s.CreatedBy).IsRequired();

            // The alerting path asks "is a silence active now" on every trigger.
            b.HasIndex(s => new { s.StartsAtUtc, s.EndsAtUtc });
            b.HasIndex(s => s.ServerId);
        });
    }

    /// <summary>
    /// Maps the time-series history tables. Each one has a required 50-character ServerId and
    /// indexes on ServerId, Timestamp and a combination of the two, so reads for one server over a
    /// time range can seek rather than scan.
    /// </summary>
    private static void ConfigureHistory(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<PerformanceHistory>(b =>
        {
            b.ToTable("PerformanceHistories");
            b.HasKey(h => h.Id);
            b.Property(h => h.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            b.Property(h => h.DatabaseName).IsRequired().HasMaxLength(128);
            // Wait type names are held to 60 characters.
            b.Property(h => h.TopWaitType).IsRequired().HasMaxLength(60);

            // The only history table with a foreign key to its server: deleting the server
            // deletes its samples.
            b.HasOne<SqlServerInstance>()
                .WithMany()
                .HasForeignKey(h => h.ServerId)
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasIndex(h => h.DatabaseName);
            b.HasIndex(h => h.ServerId);
            b.HasIndex(h => h.Timestamp);
            // Orders rows by server and then time, so reading one server's samples between two
            // timestamps is a range seek.
            b.HasIndex(h => new { h.ServerId, h.Timestamp });
        });

        modelBuilder.Entity<QueryPerformanceHistory>(b =>
        {
            b.ToTable("QueryPerformanceHistories");
            b.HasKey(h => h.Id);
            b.Property(h => h.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            b.Property(h => h.QueryHash).IsRequired().HasMaxLength(64);
            // Not marked required, so whether the column accepts NULL follows from the property's
            // CLR type.
            b.Property(h => h.QueryPlanHash).HasMaxLength(64);
            // Required and unbounded, unlike the 64-character hash columns beside it.
            b.Property(h => h.QueryTextSample).IsRequired();
            b.Property(h => h.AggregationPeriod).IsRequired().HasMaxLength(20);

            b.HasIndex(h => h.AggregationPeriod);
            b.HasIndex(h => h.QueryHash);
            b.HasIndex(h => h.ServerId);
            b.HasIndex(h => h.Timestamp);
            b.HasIndex(h => new { h.ServerId, h.Timestamp });
            // Lets one query's history on one server be read in time order without touching other
            // queries' rows.
            b.HasIndex(h => new { h.ServerId, h.QueryHash, h.Timestamp });
        });

        modelBuilder.Entity<WaitStatisticsHistory>(b =>
        {
            b.ToTable("WaitStatisticsHistories");
            b.HasKey(h => h.Id);
            b.Property(h => h.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            b.Property(h => h.WaitType).IsRequired().HasMaxLength(60);
            b.Property(h => h.AggregationPeriod).IsRequired().HasMaxLength(20);

            b.HasIndex(h => h.AggregationPeriod);
            b.HasIndex(h => h.ServerId);
            b.HasIndex(h => h.Timestamp);
            b.HasIndex(h => h.WaitType);
            b.HasIndex(h => new { h.ServerId, h.Timestamp });
        });

        modelBuilder.Entity<AvailabilityGroupStatus>(b =>
        {
            b.ToTable("AvailabilityGroupStatuses");
            b.HasKey(h => h.Id);
            b.Property(h => h.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            b.Property(h => h.AgName).IsRequired().HasMaxLength(128);
            b.Property(h => h.ReplicaName).IsRequired().HasMaxLength(128);
            b.Property(h => h.DatabaseName).IsRequired().HasMaxLength(128);
            b.Property(h => h.Role).IsRequired().HasMaxLength(20);
            b.Property(h => h.AvailabilityMode).IsRequired().HasMaxLength(30);
            b.Property(h => h.FailoverMode).IsRequired().HasMaxLength(20);
            b.Property(h => h.SynchronizationState).IsRequired().HasMaxLength(30);
            b.Property(h => h.ConnectionState).IsRequired().HasMaxLength(20);

            b.HasIndex(h => h.ServerId);
            b.HasIndex(h => h.Timestamp);
            // The key for availability-group history is server, then group, then time. Replica and
            // database are not part of it.
            b.HasIndex(h => new { h.ServerId, h.AgName, h.Timestamp });
        });

        modelBuilder.Entity<BackupHistory>(b =>
        {
            b.ToTable("BackupHistories");
            b.HasKey(h => h.Id);
            b.Property(h => h.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            b.Property(h => h.DatabaseName).IsRequired().HasMaxLength(128);
            b.Property(h => h.BackupType).IsRequired().HasMaxLength(20);
            b.Property(h => h.DeviceType).IsRequired().HasMaxLength(50);
            b.Property(h => h.PhysicalDeviceName).IsRequired().HasMaxLength(500);
            b.Property(h => h.ErrorMessage).IsRequired().HasMaxLength(2000);

            b.HasIndex(h => h.BackupType);
            b.HasIndex(h => h.ServerId);
            b.HasIndex(h => h.Timestamp);
            // Per-database backup history on one server, in time order.
            b.HasIndex(h => new { h.ServerId, h.DatabaseName, h.Timestamp });
        });

        modelBuilder.Entity<DatabaseBackupStatus>(b =>
        {
            b.ToTable("DatabaseBackupStatuses");
            b.HasKey(s => s.Id);
            b.Property(s => s.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            b.Property(s => s.DatabaseName).IsRequired().HasMaxLength(128);
            b.Property(s => s.RecoveryModel).IsRequired().HasMaxLength(60);
            b.Property(s => s.State).IsRequired().HasMaxLength(60);
            b.Property(s => s.Reason).IsRequired().HasMaxLength(1000);

            // BackupMonitoringService keeps one row per server and database.
            b.HasIndex(s => new { s.ServerId, s.DatabaseName }).IsUnique();
        });

        modelBuilder.Entity<BlockingHistory>(b =>
        {
            b.ToTable("BlockingHistories");
            b.HasKey(h => h.Id);
            b.Property(h => h.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            b.Property(h => h.HeadBlockerLoginName).IsRequired().HasMaxLength(128);
            b.Property(h => h.HeadBlockerHostName).IsRequired().HasMaxLength(128);
            b.Property(h => h.HeadBlockerDatabaseName).IsRequired().HasMaxLength(128);
            // 4000 is the largest bounded nvarchar length on SQL Server; a longer query text would
            // need an unbounded column.
            b.Property(h => h.HeadBlockerQueryText).IsRequired().HasMaxLength(4000);
            // BlockedSpids is a single string column of up to 2000 characters, not a child table.
            b.Property(h => h.BlockedSpids).IsRequired().HasMaxLength(2000);
            b.Property(h => h.WaitType).IsRequired().HasMaxLength(60);

            b.HasIndex(h => h.ServerId);
            b.HasIndex(h => h.Timestamp);
            b.HasIndex(h => new { h.ServerId, h.Timestamp });
        });

        modelBuilder.Entity<DeadlockHistory>(b =>
        {
            b.ToTable("DeadlockHistories");
            b.HasKey(h => h.Id);
            b.Property(h => h.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            // The XML and the JSON graph have no length, so a large deadlock graph is stored
            // whole.
            b.Property(h => h.DeadlockXml).IsRequired();
            b.Property(h => h.DeadlockGraphJson).IsRequired();
            b.Property(h => h.DatabaseNames).IsRequired().HasMaxLength(500);
            b.Property(h => h.WaitResources).IsRequired().HasMaxLength(1000);

            b.HasIndex(h => h.ServerId);
            b.HasIndex(h => h.Timestamp);
            b.HasIndex(h => new { h.ServerId, h.Timestamp });
        });

        modelBuilder.Entity<MetricBaseline>(b =>
        {
            b.ToTable("MetricBaselines");
            b.HasKey(h => h.Id);
            b.Property(h => h.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            b.Property(h => h.MetricName).IsRequired().HasMaxLength(100);

            // This single-column index sits next to the unique composite index below, which also
            // starts with ServerId.
            b.HasIndex(h => h.ServerId);
            // One baseline per server, metric, weekday and hour.
            b.HasIndex(h => new { h.ServerId, h.MetricName, h.DayOfWeek, h.Hour }).IsUnique();
        });

        modelBuilder.Entity<StorageHistory>(b =>
        {
            b.ToTable("StorageHistories");
            b.HasKey(h => h.Id);
            b.Property(h => h.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            b.Property(h => h.DatabaseName).IsRequired().HasMaxLength(128);
            // FileName allows 260 characters, while the physical path below allows 500.
            b.Property(h => h.FileName).IsRequired().HasMaxLength(260);
            b.Property(h => h.FileType).IsRequired().HasMaxLength(10);
            b.Property(h => h.PhysicalName).IsRequired().HasMaxLength(500);

            b.HasIndex(h => h.ServerId);
            b.HasIndex(h => h.Timestamp);
            b.HasIndex(h => new { h.ServerId, h.DatabaseName, h.Timestamp });
        });

        modelBuilder.Entity<TempDbUsageHistory>(b =>
        {
            b.ToTable("TempDbUsageHistories");
            b.HasKey(h => h.Id);
            b.Property(h => h.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            // Like BlockedSpids, the top consumers are kept as one capped string.
            b.Property(h => h.TopConsumerSpids).IsRequired().HasMaxLength(2000);

            b.HasIndex(h => h.ServerId);
            b.HasIndex(h => h.Timestamp);
            b.HasIndex(h => new { h.ServerId, h.Timestamp });
        });
    }

    /// <summary>
    /// The audit table uses the same UserName length of 256 as ASP.NET Identity's default user
    /// name.
    /// </summary>
    private static void ConfigureAudit(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AuditLogEntry>(b =>
        {
            b.ToTable("AuditLog");
            b.HasKey(e => e.Id);
            b.Property(e => e.UserName).IsRequired().HasMaxLength(256);
            b.Property(e => e.Action).IsRequired().HasMaxLength(64);
            // Target, Details and IpAddress are not marked required, so nullability comes from the
            // CLR types.
            b.Property(e => e.Target).HasMaxLength(256);
            b.Property(e => e.Details).HasMaxLength(2000);
            b.Property(e => e.IpAddress).HasMaxLength(64);

            b.HasIndex(e => e.Action);
            b.HasIndex(e => e.Timestamp);
            // Supports one user's activity in time order. Action and Timestamp have separate
            // single-column indexes.
            b.HasIndex(e => new { e.UserName, e.Timestamp });
        });
    }

    /// <summary>
    /// Runs own their results and skips through required foreign keys with database-level cascade
    /// delete. WithOne() has no argument, so the child rows carry ScanRunId but no navigation back
    /// to the run.
    /// </summary>
    private static void ConfigureIndexScans(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<IndexScanRun>(b =>
        {
            b.ToTable("IndexScanRuns");
            // GUID key, generated on the client by EF Core when the run is added.
            b.HasKey(r => r.Id);
            // As in the alerting tables, there is no foreign key to SqlServerInstance here.
            b.Property(r => r.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            // IndexScanService caps the message at 1900 characters.
            b.Property(r => r.ErrorMessage).HasMaxLength(2000);

            // Results and skipped databases belong to their run. DataCleanupService deletes old
            // runs with ExecuteDelete, so the database has to cascade to the children.
            b.HasMany(r => r.Results)
                .WithOne()
                .HasForeignKey(x => x.ScanRunId)
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
            b.HasMany(r => r.Skips)
                .WithOne()
                .HasForeignKey(x => x.ScanRunId)
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Latest / running run per server and scan type.
            b.HasIndex(r => new { r.ServerId, r.ScanType, r.StartedAt });
            // A StartedAt index without the server column serves queries across all servers by
            // start time.
            b.HasIndex(r => r.StartedAt);
        });

        modelBuilder.Entity<IndexScanIndexResult>(b =>
        {
            b.ToTable("IndexScanIndexResults");
            b.HasKey(r => r.Id);
            b.Property(r => r.DatabaseName).IsRequired().HasMaxLength(128);
            b.Property(r => r.SchemaName).IsRequired().HasMaxLength(128);
            b.Property(r => r.TableName).IsRequired().HasMaxLength(128);
            // Generated missing-index names are capped at 256 characters.
            b.Property(r => r.IndexName).IsRequired().HasMaxLength(256);
            // Required with no length setting.
            b.Property(r => r.IndexType).IsRequired();
            // Column lists are capped at 2000 characters by IndexScanService.
            b.Property(r => r.KeyColumns).HasMaxLength(2000);
            // Like KeyColumns, the included-column list is one capped string, not rows.
            b.Property(r => r.IncludedColumns).HasMaxLength(2000);
        });

        modelBuilder.Entity<IndexScanSkip>(b =>
        {
            b.ToTable("IndexScanSkips");
            b.HasKey(s => s.Id);
            b.Property(s => s.DatabaseName).IsRequired().HasMaxLength(128);
            // The skip reason is required and unbounded.
            b.Property(s => s.Reason).IsRequired();
        });
    }

    /// <summary>
    /// Mirrors the index-scan mapping. A run owns its regressions and its skipped databases, linked
    /// by a required RunId with cascade delete.
    /// </summary>
    private static void ConfigureQueryStore(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<QueryStoreCollectionRun>(b =>
        {
            b.ToTable("QueryStoreCollectionRuns");
            b.HasKey(r => r.Id);
            b.Property(r => r.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            // QueryStoreService caps the message at 1900 characters.
            b.Property(r => r.ErrorMessage).HasMaxLength(2000);

            // Regressions and skipped databases belong to their run. DataCleanupService deletes
            // old runs with ExecuteDelete, so the database has to cascade to the children.
            b.HasMany(r => r.Regressions)
                .WithOne()
                .HasForeignKey(x => x.RunId)
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
            // Maps the Skips collection to QueryStoreSkip, the type configured at the end of this
            // method.
            b.HasMany(r => r.Skips)
                .WithOne()
                .HasForeignKey(x => x.RunId)
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Latest / running run per server; old runs by start.
            b.HasIndex(r => new { r.ServerId, r.StartedAt });
            // Same pattern as IndexScanRuns: an index on start time alone, across all servers.
            b.HasIndex(r => r.StartedAt);
        });

        modelBuilder.Entity<QueryStoreRegression>(b =>
        {
            b.ToTable("QueryStoreRegressions");
            b.HasKey(r => r.Id);
            b.Property(r => r.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            b.Property(r => r.DatabaseName).IsRequired().HasMaxLength(128);
            // Lengths of the catalog values: CONVERT(VARCHAR(64), query_hash, 1),
            // OBJECT_NAME (sysname), LEFT(query_sql_text, 500), last_force_failure_reason_desc.
            b.Property(r => r.QueryHash).HasMaxLength(64);
            b.Property(r => r.ObjectName).HasMaxLength(128);
            b.Property(r => r.QueryTextSample).HasMaxLength(500);
            // Nullable unless the CLR type says otherwise, since it is not marked required.
            b.Property(r => r.ForceFailureReason).HasMaxLength(128);

            // Regressions are indexed by server and database, not by run; rows of one run are
            // found through the RunId foreign key.
            b.HasIndex(r => new { r.ServerId, r.DatabaseName });
        });

        // QueryStoreSkip has no DbSet, so this block is where its table name and column lengths
        // are set.
        modelBuilder.Entity<QueryStoreSkip>(b =>
        {
            b.ToTable("QueryStoreSkips");
            b.HasKey(s => s.Id);
            b.Property(s => s.DatabaseName).IsRequired().HasMaxLength(128);
            b.Property(s => s.Detail).HasMaxLength(1000);
        });
    }

    /// <summary>
    /// Configures per-channel notification settings and scheduled reports.
    /// </summary>
    private static void ConfigureNotificationsAndReports(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<NotificationConfigEntry>(b =>
        {
            // "one row per channel in NotificationConfig" (NotificationSettingsStore).
            b.ToTable("NotificationConfig");
            b.HasKey(e => e.Id);
            // Indexed, so it needs a length (SQL Server cannot index nvarchar(max)).
            b.Property(e => e.Channel).IsRequired().HasMaxLength(64);
            // The encrypted payload is required and unbounded. This context only stores it and
            // neither encrypts nor decrypts it.
            b.Property(e => e.EncryptedJson).IsRequired();
            // Required without a length, so the column is unbounded.
            b.Property(e => e.UpdatedBy).IsRequired();
            // GetMetadataAsync builds a dictionary keyed by Channel.
            b.HasIndex(e => e.Channel).IsUnique();
        });

        modelBuilder.Entity<ServerReportSchedule>(b =>
        {
            b.ToTable("ServerReportSchedules");
            b.HasKey(s => s.Id);
            // The schedule fields from here to CreatedBy are required and have no length caps.
            b.Property(s => s.Name).IsRequired();
            // Null = report over every server.
            b.Property(s => s.ServerId).HasMaxLength(ServerIdLength);
            b.Property(s => s.Recipients).IsRequired();
            b.Property(s => s.Frequency).IsRequired();
            b.Property(s => s.Sections).IsRequired();
            b.Property(s => s.Format).IsRequired();
            b.Property(s => s.CreatedBy).IsRequired();

            // A null ServerId means every server, so those schedules are stored under the index's
            // null key.
            b.HasIndex(s => s.ServerId);
        });
    }

    /// <summary>
    /// Snapshots own their volume rows through a required OsMetricSnapshotId with cascade delete.
    /// </summary>
    private static void ConfigureOsMetrics(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<OsMetricSnapshot>(b =>
        {
            b.ToTable("OsMetricSnapshots");
            b.HasKey(s => s.Id);
            b.Property(s => s.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            // Required, no length set.
            b.Property(s => s.HostName).IsRequired();

            // WmiCollectorService.CleanupOldAsync deletes snapshots with ExecuteDelete, so the
            // database has to cascade to the volume rows.
            b.HasMany(s => s.Volumes)
                .WithOne()
                .HasForeignKey(v => v.OsMetricSnapshotId)
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Serves one server's snapshots by time; the Timestamp index below serves time filters
            // across all servers.
            b.HasIndex(s => new { s.ServerId, s.Timestamp });
            b.HasIndex(s => s.Timestamp);
        });

        // OsVolumeSnapshot has no DbSet and is reached through OsMetricSnapshot.Volumes.
        modelBuilder.Entity<OsVolumeSnapshot>(b =>
        {
            b.ToTable("OsVolumeSnapshots");
            b.HasKey(v => v.Id);
            // Volume Name is required and unbounded.
            b.Property(v => v.Name).IsRequired();
        });
    }

    /// <summary>
    /// Configures error log events and the per-server, per-source harvest cursor.
    /// </summary>
    private static void ConfigureErrorLog(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ErrorLogEvent>(b =>
        {
            b.ToTable("ErrorLogEvents");
            b.HasKey(e => e.Id);
            b.Property(e => e.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            // ErrorLogHarvestService cuts the process column to 100 and the message to 4000.
            b.Property(e => e.ProcessInfo).IsRequired().HasMaxLength(100);
            b.Property(e => e.Message).IsRequired().HasMaxLength(4000);

            // History per server newest first; the cleanup and reports by time.
            b.HasIndex(e => new { e.ServerId, e.LoggedAt });
            b.HasIndex(e => e.LoggedAt);
        });

        // The harvest state keeps its own Id key, and the unique (ServerId, Source) index below
        // prevents two cursors for the same pair.
        modelBuilder.Entity<ErrorLogHarvestState>(b =>
        {
            b.ToTable("ErrorLogHarvestStates");
            b.HasKey(s => s.Id);
            b.Property(s => s.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            // The 1000-character cap is the database limit on the stored error text.
            b.Property(s => s.LastError).HasMaxLength(1000);

            // One cursor per server and log source.
            b.HasIndex(s => new { s.ServerId, s.Source }).IsUnique();
        });
    }

    /// <summary>
    /// Configures change events, the per-server change harvest state and configuration baselines.
    /// </summary>
    private static void ConfigureChangeTracking(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ServerChangeEvent>(b =>
        {
            b.ToTable("ServerChangeEvents");
            b.HasKey(e => e.Id);
            b.Property(e => e.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            // Optional, at 256 characters, which is longer than the 128 used for database names in
            // the other tables.
            b.Property(e => e.DatabaseName).HasMaxLength(256);
            // ChangeTrackingService cuts object names and values to 400 characters.
            b.Property(e => e.ObjectName).IsRequired().HasMaxLength(400);
            b.Property(e => e.ChangeType).IsRequired().HasMaxLength(50);
            // OldValue and NewValue are not required, so nullability follows from their CLR types.
            b.Property(e => e.OldValue).HasMaxLength(400);
            b.Property(e => e.NewValue).HasMaxLength(400);
            b.Property(e => e.LoginName).HasMaxLength(256);
            b.Property(e => e.HostName).HasMaxLength(256);
            b.Property(e => e.ApplicationName).HasMaxLength(256);
            b.Property(e => e.Source).IsRequired().HasMaxLength(20);
            // Indexed with ServerId, so it stays under SQL Server's index key size.
            b.Property(e => e.Fingerprint).IsRequired().HasMaxLength(700);

            b.HasIndex(e => new { e.ServerId, e.OccurredAt });
            // Key size check: nvarchar(50) is 100 bytes and nvarchar(700) is 1400 bytes, 1500
            // bytes in total, which is below SQL Server's 1700-byte limit for a nonclustered index
            // key.
            b.HasIndex(e => new { e.ServerId, e.Fingerprint });
            b.HasIndex(e => e.OccurredAt);
        });

        modelBuilder.Entity<ChangeHarvestState>(b =>
        {
            b.ToTable("ChangeHarvestStates");
            // One row per server.
            b.HasKey(s => s.ServerId);
            // ValueGeneratedNever: the row's key is the server's own Id, set by the caller. There
            // is no foreign key to SqlServerInstance.
            b.Property(s => s.ServerId).HasMaxLength(ServerIdLength).ValueGeneratedNever();
            // ChangeTrackingService cuts the message to 900 characters.
            b.Property(s => s.LastError).HasMaxLength(1000);
        });

        modelBuilder.Entity<ServerConfigBaseline>(b =>
        {
            b.ToTable("ServerConfigBaselines");
            b.HasKey(c => c.Id);
            // Baselines are indexed by server and scope, but not uniquely, so the database does
            // not stop two rows for the same setting key.
            b.Property(c => c.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            b.Property(c => c.Scope).IsRequired().HasMaxLength(32);
            b.Property(c => c.SettingKey).IsRequired().HasMaxLength(400);
            b.Property(c => c.DatabaseName).HasMaxLength(128);
            b.Property(c => c.Value).IsRequired().HasMaxLength(400);

            // Loading one scope's baseline for one server seeks on this index.
            b.HasIndex(c => new { c.ServerId, c.Scope });
        });
    }

    /// <summary>
    /// Configures login snapshots, hourly baselines and detected anomalies; none of these tables
    /// has a foreign key.
    /// </summary>
    private static void ConfigureLoginActivity(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<LoginActivitySnapshot>(b =>
        {
            b.ToTable("LoginActivitySnapshots");
            b.HasKey(s => s.Id);
            b.Property(s => s.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            b.Property(s => s.LoginName).IsRequired().HasMaxLength(128);
            b.Property(s => s.TopHost).HasMaxLength(128);
            b.Property(s => s.TopProgram).HasMaxLength(128);

            b.HasIndex(s => new { s.ServerId, s.CapturedAt });
            // Serves one login's history on one server in time order. The (ServerId, CapturedAt)
            // index serves the whole server.
            b.HasIndex(s => new { s.ServerId, s.LoginName, s.CapturedAt });
            // Time filters that span all servers use this index.
            b.HasIndex(s => s.CapturedAt);
        });

        modelBuilder.Entity<LoginActivityBaseline>(b =>
        {
            b.ToTable("LoginActivityBaselines");
            b.HasKey(x => x.Id);
            b.Property(x => x.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            // The unique index below allows at most one baseline per server, login, weekday and
            // hour.
            b.Property(x => x.LoginName).IsRequired().HasMaxLength(128);

            // One baseline per server, login, weekday and hour.
            b.HasIndex(x => new { x.ServerId, x.LoginName, x.DayOfWeek, x.Hour }).IsUnique();
        });

        modelBuilder.Entity<LoginAnomaly>(b =>
        {
            b.ToTable("LoginAnomalies");
            b.HasKey(a => a.Id);
            b.Property(a => a.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            b.Property(a => a.LoginName).IsRequired().HasMaxLength(128);
            b.Property(a => a.Reason).IsRequired().HasMaxLength(400);
            b.Property(a => a.TopHost).HasMaxLength(128);
            b.Property(a => a.TopProgram).HasMaxLength(128);
            // 256 characters here, while AlertInstance.AcknowledgedBy allows 100.
            b.Property(a => a.AcknowledgedBy).HasMaxLength(256);

            b.HasIndex(a => new { a.ServerId, a.DetectedAt });
        });
    }

    /// <summary>
    /// Configures licence assessments and their feature blockers. Blockers belong to an assessment
    /// through a required AssessmentId with cascade delete.
    /// </summary>
    private static void ConfigureLicenseAssessments(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<LicenseAssessment>(b =>
        {
            // Table names as the AddLicenseAssessmentAndChangeTracking migration drops them.
            b.ToTable("LicenseAssessments");
            b.HasKey(a => a.Id);
            b.Property(a => a.ServerId).IsRequired().HasMaxLength(ServerIdLength);
            b.Property(a => a.Edition).IsRequired().HasMaxLength(128);
            b.Property(a => a.ProductVersion).IsRequired().HasMaxLength(128);
            b.Property(a => a.ProductLevel).IsRequired().HasMaxLength(128);
            b.Property(a => a.ProductUpdateLevel).HasMaxLength(128);
            b.Property(a => a.Currency).IsRequired().HasMaxLength(32);
            // On SQL Server this maps to decimal(18,2): up to 16 digits before the point and 2
            // after.
            b.Property(a => a.EstimatedAnnualSavings).HasPrecision(18, 2);
            // LicenseOptimizationService caps the message at 1900 characters.
            b.Property(a => a.ErrorMessage).HasMaxLength(2000);

            // DataCleanupService deletes old assessments with ExecuteDelete, so the database has
            // to cascade to the blockers.
            b.HasMany(a => a.Blockers)
                .WithOne()
                .HasForeignKey(x => x.AssessmentId)
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Latest assessment per server.
            b.HasIndex(a => new { a.ServerId, a.AssessedAt });
            // Supports age-based queries over all servers, alongside the per-server index above.
            b.HasIndex(a => a.AssessedAt);
        });

        // LicenseFeatureBlocker has a DbSet, but its AssessmentId and cascade are configured from
        // the parent above.
        modelBuilder.Entity<LicenseFeatureBlocker>(b =>
        {
            b.ToTable("LicenseFeatureBlockers");
            b.HasKey(x => x.Id);
            b.Property(x => x.DatabaseName).HasMaxLength(128);
            // A feature name may be up to 512 characters, and the required Reason up to 1000.
            b.Property(x => x.FeatureName).IsRequired().HasMaxLength(512);
            b.Property(x => x.Reason).IsRequired().HasMaxLength(1000);
        });
    }
}
