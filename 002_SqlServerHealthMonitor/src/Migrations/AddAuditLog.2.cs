/*
 * Describes, through EF Core's string-named model builder, the whole database model in effect once
 * the AuditLog migration has been applied. It covers the ASP.NET Core Identity tables, the
 * monitoring tables for alert rules, alert instances, baselines, registered servers and collected
 * history, and the new AuditLog table. BuildTargetModel first sets model-wide options (identifier
 * length, identity columns). It then declares each entity's columns, keys, indexes and table name,
 * and only afterwards reopens a few entities to attach their foreign keys. Nothing here touches a
 * database; the tables themselves are created by Up in the other part of the AddAuditLog partial
 * class.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using SqlServerHealthMonitor.Data;

#nullable disable

namespace SqlServerHealthMonitor.Migrations
{
    [DbContext(typeof(MonitoringDbContext))]
    [Migration("20260506055843_AddAuditLog")]
    public partial class AddAuditLog : Migration
    {
        /// <summary>
        /// Every entity is named by its full type-name string and every property by name and CLR
        /// type, so this model does not follow later edits to the model classes. It only records
        /// metadata about the schema.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The ProductVersion annotation records which EF Core release built this model.
            // Relational:MaxIdentifierLength of 128 is SQL Server's identifier limit, and EF Core
            // shortens any generated key, index or constraint name that would exceed it.
            modelBuilder
                .HasAnnotation("ProductVersion", "9.0.7")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes SQL Server IDENTITY the default value-generation strategy for integer keys.
            // Each numeric Id below still calls UseIdentityColumn itself, while string keys such
            // as the role and user Id get no database-generated value.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // Role table of ASP.NET Core Identity. Its string key has no ValueGeneratedOnAdd, so
            // the application must assign Id before insert.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityRole", b =>
                {
                    // String keys use nvarchar(450): 450 characters at 2 bytes each is 900 bytes,
                    // which fits SQL Server's index key size limit for the clustered primary key,
                    // whereas nvarchar(max) cannot be a key column at all.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("Id"), "nvarchar(450)");

                    // As a concurrency token, ConcurrencyStamp's original value is added to the
                    // WHERE clause of UPDATE and DELETE. If another writer changed it meanwhile,
                    // zero rows match and EF Core throws DbUpdateConcurrencyException instead of
                    // overwriting that writer's change.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ConcurrencyStamp")
                        .IsConcurrencyToken(), "nvarchar(max)");

                    // Name is capped at 256 characters; a 257-character value is rejected by SQL
                    // Server with a truncation error rather than stored cut short.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("Name")
                        .HasMaxLength(256), "nvarchar(256)");

                    // NormalizedName has the same 256 cap and is the column role lookups go
                    // through, via RoleNameIndex below.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("NormalizedName")
                        .HasMaxLength(256), "nvarchar(256)");

                    b.HasKey("Id");

                    // The unique index is filtered to non-null rows. A plain SQL Server unique
                    // index treats NULLs as equal and would allow just one role with a null
                    // NormalizedName; with the filter, any number of null rows may exist, while
                    // two equal non-null names are still refused.
                    RelationalIndexBuilderExtensions.HasFilter(RelationalIndexBuilderExtensions.HasDatabaseName(b.HasIndex("NormalizedName")
                        .IsUnique(), "RoleNameIndex"), "[NormalizedName] IS NOT NULL");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "AspNetRoles");
                });

            // Role claims get a database-generated int key. RoleId is required and indexed so a
            // role's claims can be found without a scan, and its foreign key to AspNetRoles is
            // added further down.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityRoleClaim<string>", b =>
                {
                    // ValueGeneratedOnAdd together with UseIdentityColumn on the next line means
                    // the database assigns Id on insert. An int identity runs out after
                    // 2,147,483,647, whereas the bigint keys of the history and audit tables reach
                    // far beyond that.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("Id")
                        .ValueGeneratedOnAdd(), "int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    // ClaimType and ClaimValue carry no IsRequired, so both columns accept NULL,
                    // and as nvarchar(max) they have no length cap.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ClaimType"), "nvarchar(max)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ClaimValue"), "nvarchar(max)");

                    // RoleId is NOT NULL and uses the same nvarchar(450) type as the role key it
                    // refers to.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("RoleId")
                        .IsRequired(), "nvarchar(450)");

                    b.HasKey("Id");

                    // Index on the foreign key column, used when loading a role's claims and when
                    // the cascade delete removes them.
                    b.HasIndex("RoleId");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "AspNetRoleClaims");
                });

            // User claims mirror the role claim table, with an int identity key and a required,
            // indexed UserId that points at AspNetUsers through the relationship declared near the
            // end.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserClaim<string>", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("Id")
                        .ValueGeneratedOnAdd(), "int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ClaimType"), "nvarchar(max)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ClaimValue"), "nvarchar(max)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("UserId")
                        .IsRequired(), "nvarchar(450)");

                    b.HasKey("Id");

                    // UserId is indexed for per-user claim lookups and for the cascade when a user
                    // is deleted.
                    b.HasIndex("UserId");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "AspNetUserClaims");
                });

            // External logins are keyed by the pair (LoginProvider, ProviderKey), so a given
            // provider key can be linked to only one user row. ProviderDisplayName is optional
            // text.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserLogin<string>", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("LoginProvider"), "nvarchar(450)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ProviderKey"), "nvarchar(450)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ProviderDisplayName"), "nvarchar(max)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("UserId")
                        .IsRequired(), "nvarchar(450)");

                    b.HasKey("LoginProvider", "ProviderKey");

                    // UserId gets its own index because the composite primary key does not start
                    // with it, so finding all logins of one user could not seek on the key.
                    b.HasIndex("UserId");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "AspNetUserLogins");
                });

            // Join table between users and roles. The composite key (UserId, RoleId) forbids
            // assigning the same role to a user twice, and because UserId leads that key it
            // already serves per-user lookups, so only RoleId gets a separate index.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserRole<string>", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("UserId"), "nvarchar(450)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("RoleId"), "nvarchar(450)");

                    b.HasKey("UserId", "RoleId");

                    b.HasIndex("RoleId");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "AspNetUserRoles");
                });

            // Tokens are keyed by (UserId, LoginProvider, Name), which allows one Value per user,
            // provider and token name. Since UserId leads the key, no separate UserId index is
            // declared.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserToken<string>", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("UserId"), "nvarchar(450)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("LoginProvider"), "nvarchar(450)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("Name"), "nvarchar(450)");

                    // Value is the only non-key column and may be NULL.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("Value"), "nvarchar(max)");

                    b.HasKey("UserId", "LoginProvider", "Name");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "AspNetUserTokens");
                });

            // Rows for triggered alerts. TriggeredAt is a required datetime2, while AcknowledgedAt
            // and ResolvedAt are nullable, so a row can be saved with neither set. datetime2
            // stores no time zone or DateTimeKind, so these values are read back with Kind
            // Unspecified.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.AlertInstance", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("Id")
                        .ValueGeneratedOnAdd(), "int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime?>("AcknowledgedAt"), "datetime2");

                    // AcknowledgedBy has no IsRequired and may be NULL; when set it is capped at
                    // 100 characters.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("AcknowledgedBy")
                        .HasMaxLength(100), "nvarchar(100)");

                    // double maps to SQL Server float, an 8-byte floating-point type, so
                    // ActualValue round-trips without loss of precision.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("ActualValue"), "float");

                    // AdditionalData is NOT NULL with a 2000-character cap. A row needs a non-null
                    // value here even when there is nothing extra to store, and longer text is
                    // refused by the database.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("AdditionalData")
                        .IsRequired()
                        .HasMaxLength(2000), "nvarchar(2000)");

                    // AlertRuleId is the foreign key to AlertRules configured near the end of this
                    // method, with Restrict on delete.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("AlertRuleId"), "int");

                    // IsActive maps to bit and leads the composite index below.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<bool>("IsActive"), "bit");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime?>("ResolvedAt"), "datetime2");

                    // ServerId is required nvarchar(50), the size of SqlServerInstance's key. No
                    // foreign key ties it to SqlServerInstances in this model, so the database
                    // does not check that the server exists.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ServerId")
                        .IsRequired()
                        .HasMaxLength(50), "nvarchar(50)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("TriggeredAt"), "datetime2");

                    b.HasKey("Id");

                    // The AlertRuleId index lets a rule's instances be found without a scan, and
                    // it serves the reference check SQL Server makes when a rule is deleted.
                    b.HasIndex("AlertRuleId");

                    b.HasIndex("IsActive");

                    b.HasIndex("ServerId");

                    // TriggeredAt is indexed on its own for time-range queries across all servers
                    // and rules.
                    b.HasIndex("TriggeredAt");

                    // A composite (IsActive, AcknowledgedAt) index can seek on IsActive alone or
                    // on both columns, for example active rows whose AcknowledgedAt is NULL. A
                    // filter on AcknowledgedAt alone cannot seek here because IsActive leads.
                    b.HasIndex("IsActive", "AcknowledgedAt");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "AlertInstances");
                });

            // Alert rule definitions. Threshold and DeviationSigma are required doubles, while
            // WarningThreshold and CriticalThreshold are nullable, so a rule may leave either one
            // unset.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.AlertRule", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("Id")
                        .ValueGeneratedOnAdd(), "int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    // Condition is stored as text of at most 20 characters; the database enforces
                    // only the length, not which values are allowed.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("Condition")
                        .IsRequired()
                        .HasMaxLength(20), "nvarchar(20)");

                    // ConsecutiveFailures and CooldownMinutes are plain int columns with no range
                    // constraint in the model, so zero or negative values are accepted by the
                    // database.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("ConsecutiveFailures"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("CooldownMinutes"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("CreatedAt"), "datetime2");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double?>("CriticalThreshold"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500), "nvarchar(500)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("DeviationSigma"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<bool>("IsEnabled"), "bit");

                    // MetricType and Severity are persisted as int columns. The database holds
                    // only the numbers, so what each number stands for is decided entirely by
                    // application code.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("MetricType"), "int");

                    // NotificationChannels is one required string of up to 1000 characters rather
                    // than a child table, so any list it holds is stored as a single value.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("NotificationChannels")
                        .IsRequired()
                        .HasMaxLength(1000), "nvarchar(1000)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("RuleName")
                        .IsRequired()
                        .HasMaxLength(100), "nvarchar(100)");

                    // Without IsRequired, and with nullable reference checks disabled, this string
                    // becomes a nullable column. ServerId on AlertRule is the only ServerId
                    // property in this model that may be NULL.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ServerId")
                        .HasMaxLength(50), "nvarchar(50)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("Severity"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("Threshold"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("UpdatedAt"), "datetime2");

                    // UseBaseline is a bit column next to the threshold columns; the model itself
                    // links it to no other table.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<bool>("UseBaseline"), "bit");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double?>("WarningThreshold"), "float");

                    b.HasKey("Id");

                    b.HasIndex("IsEnabled");

                    b.HasIndex("MetricType");

                    // RuleName is unique, so saving a second rule with an existing name fails with
                    // a unique-key violation from SQL Server, which EF Core reports as
                    // DbUpdateException.
                    b.HasIndex("RuleName")
                        .IsUnique();

                    // The ServerId index serves per-server rule lookups, including rows whose
                    // ServerId is NULL.
                    b.HasIndex("ServerId");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "AlertRules");
                });

            // The Identity user table with the standard Identity columns plus a CreatedAt
            // datetime2. The key is an nvarchar(450) string with no database generation, so the
            // application supplies it.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.ApplicationUser", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("Id"), "nvarchar(450)");

                    // AccessFailedCount and the other non-null value types below are NOT NULL,
                    // since bool, int and DateTime properties cannot hold null.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("AccessFailedCount"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ConcurrencyStamp")
                        .IsConcurrencyToken(), "nvarchar(max)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("CreatedAt"), "datetime2");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("Email")
                        .HasMaxLength(256), "nvarchar(256)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<bool>("EmailConfirmed"), "bit");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<bool>("LockoutEnabled"), "bit");

                    // LockoutEnd uses datetimeoffset, which keeps the UTC offset with the value,
                    // unlike the datetime2 columns used everywhere else in this model; NULL means
                    // no lockout end is stored.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTimeOffset?>("LockoutEnd"), "datetimeoffset");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("NormalizedEmail")
                        .HasMaxLength(256), "nvarchar(256)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("NormalizedUserName")
                        .HasMaxLength(256), "nvarchar(256)");

                    // PasswordHash, PhoneNumber and SecurityStamp are nullable nvarchar(max) with
                    // no length cap.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("PasswordHash"), "nvarchar(max)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("PhoneNumber"), "nvarchar(max)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<bool>("PhoneNumberConfirmed"), "bit");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("SecurityStamp"), "nvarchar(max)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<bool>("TwoFactorEnabled"), "bit");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("UserName")
                        .HasMaxLength(256), "nvarchar(256)");

                    b.HasKey("Id");

                    // EmailIndex is not unique, so the database itself allows two users with the
                    // same NormalizedEmail.
                    RelationalIndexBuilderExtensions.HasDatabaseName(b.HasIndex("NormalizedEmail"), "EmailIndex");

                    // UserNameIndex is unique and filtered to non-null values, in the same way as
                    // RoleNameIndex: many rows may have a null NormalizedUserName, but no two rows
                    // may share a non-null one.
                    RelationalIndexBuilderExtensions.HasFilter(RelationalIndexBuilderExtensions.HasDatabaseName(b.HasIndex("NormalizedUserName")
                        .IsUnique(), "UserNameIndex"), "[NormalizedUserName] IS NOT NULL");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "AspNetUsers");
                });

            // Entity added by this migration. Its columns, key and three indexes match the
            // AuditLog table that Up creates. The bigint identity Id lets the log grow past the
            // 2,147,483,647 values an int identity allows.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.AuditLogEntry", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("Id")
                        .ValueGeneratedOnAdd(), "bigint");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

                    // Action is NOT NULL with a 64-character cap and UserName is NOT NULL with
                    // 256. Target, Details and IpAddress carry no IsRequired and so may be NULL.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(64), "nvarchar(64)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("Details")
                        .HasMaxLength(2000), "nvarchar(2000)");

                    // 64 characters fit a full-length IPv6 text form of 39 characters (8 groups of
                    // 4 hex digits plus 7 colons) with room to spare.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("IpAddress")
                        .HasMaxLength(64), "nvarchar(64)");

                    // Success is a NOT NULL bit, so each entry is recorded as either succeeded or
                    // failed.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<bool>("Success"), "bit");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("Target")
                        .HasMaxLength(256), "nvarchar(256)");

                    // Timestamp is datetime2 and stores no time zone, so whether entries are in
                    // UTC depends entirely on what the writer assigns.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("Timestamp"), "datetime2");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("UserName")
                        .IsRequired()
                        .HasMaxLength(256), "nvarchar(256)");

                    b.HasKey("Id");

                    // The Action index supports filtering the log by action name.
                    b.HasIndex("Action");

                    // A single-column Timestamp index supports time-range scans across all users.
                    b.HasIndex("Timestamp");

                    // (UserName, Timestamp) lets a query for one user's entries in a time window
                    // seek on UserName and then read the Timestamp range in order. Timestamp-only
                    // filters use the index above, because UserName leads here.
                    b.HasIndex("UserName", "Timestamp");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "AuditLog");
                });

            // Availability-group replica state captured at a Timestamp. The textual state columns
            // are required short strings whose lengths, from 20 to 128, are enforced by the
            // database.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.AvailabilityGroupStatus", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("Id")
                        .ValueGeneratedOnAdd(), "bigint");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("AgName")
                        .IsRequired()
                        .HasMaxLength(128), "nvarchar(128)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("AvailabilityMode")
                        .IsRequired()
                        .HasMaxLength(30), "nvarchar(30)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ConnectionState")
                        .IsRequired()
                        .HasMaxLength(20), "nvarchar(20)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("DatabaseName")
                        .IsRequired()
                        .HasMaxLength(128), "nvarchar(128)");

                    // EstimatedRecoveryTimeSeconds is a float, so fractional seconds are kept.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("EstimatedRecoveryTimeSeconds"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("FailoverMode")
                        .IsRequired()
                        .HasMaxLength(20), "nvarchar(20)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<bool>("IsFailoverReady"), "bit");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<bool>("IsLocal"), "bit");

                    // Queue sizes are bigint, so KB counts above 2,147,483,647, about 2 TB, still
                    // fit, which an int column would not allow.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("LogSendQueueSizeKB"), "bigint");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("RedoQueueSizeKB"), "bigint");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ReplicaName")
                        .IsRequired()
                        .HasMaxLength(128), "nvarchar(128)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("Role")
                        .IsRequired()
                        .HasMaxLength(20), "nvarchar(20)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ServerId")
                        .IsRequired()
                        .HasMaxLength(50), "nvarchar(50)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("SynchronizationState")
                        .IsRequired()
                        .HasMaxLength(30), "nvarchar(30)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("Timestamp"), "datetime2");

                    b.HasKey("Id");

                    b.HasIndex("ServerId");

                    b.HasIndex("Timestamp");

                    // (ServerId, AgName, Timestamp) serves one group's history on one server in
                    // time order. The index is not unique, so several rows may share the same
                    // triple, for example with different ReplicaName or DatabaseName values.
                    b.HasIndex("ServerId", "AgName", "Timestamp");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "AvailabilityGroupStatuses");
                });

            // Backup records per server and database. The three DateTime columns are required
            // datetime2 values, and sizes are bigint megabytes.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.BackupHistory", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("Id")
                        .ValueGeneratedOnAdd(), "bigint");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("BackupFinishDate"), "datetime2");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("BackupSizeMB"), "bigint");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("BackupStartDate"), "datetime2");

                    // BackupType is required text of up to 20 characters and is indexed below for
                    // filtering by type.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("BackupType")
                        .IsRequired()
                        .HasMaxLength(20), "nvarchar(20)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("CompressedSizeMB"), "bigint");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("DatabaseName")
                        .IsRequired()
                        .HasMaxLength(128), "nvarchar(128)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("DeviceType")
                        .IsRequired()
                        .HasMaxLength(50), "nvarchar(50)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("DurationSeconds"), "float");

                    // ErrorMessage is NOT NULL, so every row, including ones where IsSuccessful is
                    // true, must carry a non-null string here.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ErrorMessage")
                        .IsRequired()
                        .HasMaxLength(2000), "nvarchar(2000)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<bool>("IsCompressed"), "bit");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<bool>("IsSuccessful"), "bit");

                    // PhysicalDeviceName is required and capped at 500 characters; longer device
                    // paths are refused by the database.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("PhysicalDeviceName")
                        .IsRequired()
                        .HasMaxLength(500), "nvarchar(500)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ServerId")
                        .IsRequired()
                        .HasMaxLength(50), "nvarchar(50)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("Timestamp"), "datetime2");

                    b.HasKey("Id");

                    b.HasIndex("BackupType");

                    b.HasIndex("ServerId");

                    b.HasIndex("Timestamp");

                    // (ServerId, DatabaseName, Timestamp) serves one database's backup history on
                    // one server in time order, while the single-column indexes above serve
                    // server-wide and time-only queries.
                    b.HasIndex("ServerId", "DatabaseName", "Timestamp");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "BackupHistories");
                });

            // Blocking snapshots. The head blocker's session details are stored as required
            // columns in the same row as the count of sessions it blocked.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.BlockingHistory", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("Id")
                        .ValueGeneratedOnAdd(), "bigint");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("BlockedSessionCount"), "int");

                    // BlockedSpids is one string of up to 2000 characters rather than a child
                    // table, so the database holds the list as a single value and
                    // BlockedSessionCount carries the count separately.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("BlockedSpids")
                        .IsRequired()
                        .HasMaxLength(2000), "nvarchar(2000)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("HeadBlockerDatabaseName")
                        .IsRequired()
                        .HasMaxLength(128), "nvarchar(128)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("HeadBlockerHostName")
                        .IsRequired()
                        .HasMaxLength(128), "nvarchar(128)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("HeadBlockerLoginName")
                        .IsRequired()
                        .HasMaxLength(128), "nvarchar(128)");

                    // 4000 is the largest fixed length an nvarchar column can declare, so query
                    // text longer than 4000 characters is refused by the database rather than
                    // truncated.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("HeadBlockerQueryText")
                        .IsRequired()
                        .HasMaxLength(4000), "nvarchar(4000)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("HeadBlockerSpid"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("MaxWaitTimeSeconds"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ServerId")
                        .IsRequired()
                        .HasMaxLength(50), "nvarchar(50)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("Timestamp"), "datetime2");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("WaitType")
                        .IsRequired()
                        .HasMaxLength(60), "nvarchar(60)");

                    b.HasKey("Id");

                    b.HasIndex("ServerId");

                    b.HasIndex("Timestamp");

                    // (ServerId, Timestamp) serves one server's blocking history in time order;
                    // the single-column indexes serve server-only and time-only filters.
                    b.HasIndex("ServerId", "Timestamp");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "BlockingHistories");
                });

            // Deadlock records with the raw XML and a JSON form side by side, plus the victim SPID
            // and process count.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.DeadlockHistory", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("Id")
                        .ValueGeneratedOnAdd(), "bigint");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("DatabaseNames")
                        .IsRequired()
                        .HasMaxLength(500), "nvarchar(500)");

                    // DeadlockGraphJson and DeadlockXml are required nvarchar(max) columns.
                    // nvarchar(max) cannot be an index key column, and neither is indexed here.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("DeadlockGraphJson")
                        .IsRequired(), "nvarchar(max)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("DeadlockXml")
                        .IsRequired(), "nvarchar(max)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("ProcessCount"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ServerId")
                        .IsRequired()
                        .HasMaxLength(50), "nvarchar(50)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("Timestamp"), "datetime2");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("VictimSpid"), "int");

                    // WaitResources is required text of up to 1000 characters; DatabaseNames above
                    // allows 500.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("WaitResources")
                        .IsRequired()
                        .HasMaxLength(1000), "nvarchar(1000)");

                    b.HasKey("Id");

                    b.HasIndex("ServerId");

                    b.HasIndex("Timestamp");

                    b.HasIndex("ServerId", "Timestamp");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "DeadlockHistories");
                });

            // Baseline rows holding AvgValue, StdDev and SampleCount for a ServerId, MetricName,
            // DayOfWeek and Hour. LastUpdated is a required datetime2.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.MetricBaseline", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("Id")
                        .ValueGeneratedOnAdd(), "bigint");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("AvgValue"), "float");

                    // DayOfWeek and Hour are plain int columns with no range constraint in the
                    // model, so the database accepts any int value for either.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("DayOfWeek"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("Hour"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("LastUpdated"), "datetime2");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("MetricName")
                        .IsRequired()
                        .HasMaxLength(100), "nvarchar(100)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("SampleCount"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ServerId")
                        .IsRequired()
                        .HasMaxLength(50), "nvarchar(50)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("StdDev"), "float");

                    b.HasKey("Id");

                    b.HasIndex("ServerId");

                    // Unique over (ServerId, MetricName, DayOfWeek, Hour): a second row for the
                    // same server and metric at, say, DayOfWeek 1 and Hour 14 is rejected, so
                    // changes to that slot must update the existing row.
                    b.HasIndex("ServerId", "MetricName", "DayOfWeek", "Hour")
                        .IsUnique();

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "MetricBaselines");
                });

            // Periodic performance snapshots. Like QueryPerformanceHistory and
            // WaitStatisticsHistory, this table uses an int identity key, while the other history
            // tables use bigint.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.PerformanceHistory", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("Id")
                        .ValueGeneratedOnAdd(), "int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("ActiveConnections"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("AvgFragmentationPercent"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("AvgQueryDurationMs"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("BlockedProcesses"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("CpuUsagePercent"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("DatabaseName")
                        .IsRequired()
                        .HasMaxLength(128), "nvarchar(128)");

                    // DiskUsageMB and MemoryUsageMB are bigint, while the percentage and duration
                    // figures are floats.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("DiskUsageMB"), "bigint");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("DiskUsagePercent"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("FragmentedIndexCount"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("HighCpuQueryCount"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("HighIoQueryCount"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("MaxQueryDurationMs"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("MemoryUsageMB"), "bigint");

                    // PerformanceScore is a plain int with no range constraint in the model.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("PerformanceScore"), "int");

                    // ServerId here is also the foreign key to SqlServerInstances declared at the
                    // end of this method; among the history tables, only this one has such a key.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ServerId")
                        .IsRequired()
                        .HasMaxLength(50), "nvarchar(50)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("SlowQueryCount"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("Timestamp"), "datetime2");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("TopWaitTimeMs"), "float");

                    // TopWaitType is required and capped at 60 characters, the same size as
                    // WaitType in the blocking and wait-statistics tables.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("TopWaitType")
                        .IsRequired()
                        .HasMaxLength(60), "nvarchar(60)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("WaitTypesCount"), "int");

                    b.HasKey("Id");

                    b.HasIndex("DatabaseName");

                    b.HasIndex("ServerId");

                    b.HasIndex("Timestamp");

                    // (ServerId, Timestamp) serves one server's snapshots in time order.
                    // DatabaseName, ServerId and Timestamp also get single-column indexes.
                    b.HasIndex("ServerId", "Timestamp");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "PerformanceHistories");
                });

            // Per-query statistics keyed by a required QueryHash of up to 64 characters.
            // AggregationPeriod is a required label of up to 20 characters that is indexed on its
            // own.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.QueryPerformanceHistory", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("Id")
                        .ValueGeneratedOnAdd(), "int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("AggregationPeriod")
                        .IsRequired()
                        .HasMaxLength(20), "nvarchar(20)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("AvgCpuTimeMs"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("AvgDurationMs"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("AvgGrantedMemoryKb"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("AvgLogicalReads"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("AvgPhysicalReads"), "float");

                    // ExecutionCount is bigint, while the Avg and Max figures are floats.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("ExecutionCount"), "bigint");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("LastExecuted"), "datetime2");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("MaxDurationMs"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("QueryHash")
                        .IsRequired()
                        .HasMaxLength(64), "nvarchar(64)");

                    // QueryPlanHash has no IsRequired and is the one hash column in this table
                    // that may be NULL.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("QueryPlanHash")
                        .HasMaxLength(64), "nvarchar(64)");

                    // QueryTextSample is required nvarchar(max), so it has no length cap and is
                    // not indexed.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("QueryTextSample")
                        .IsRequired(), "nvarchar(max)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ServerId")
                        .IsRequired()
                        .HasMaxLength(50), "nvarchar(50)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("Timestamp"), "datetime2");

                    b.HasKey("Id");

                    b.HasIndex("AggregationPeriod");

                    b.HasIndex("QueryHash");

                    b.HasIndex("ServerId");

                    b.HasIndex("Timestamp");

                    b.HasIndex("ServerId", "Timestamp");

                    // (ServerId, QueryHash, Timestamp) serves the history of one query on one
                    // server in time order, while (ServerId, Timestamp) above serves all queries
                    // of a server within a time range.
                    b.HasIndex("ServerId", "QueryHash", "Timestamp");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "QueryPerformanceHistories");
                });

            // Registered servers. Id is an nvarchar(50) string without ValueGeneratedOnAdd, so the
            // application supplies it, and the ServerId columns of the other tables use the same
            // nvarchar(50) size.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.SqlServerInstance", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("Id")
                        .HasMaxLength(50), "nvarchar(50)");

                    // ConnectionString is required nvarchar(max) with no length cap.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ConnectionString")
                        .IsRequired(), "nvarchar(max)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("CreatedAt"), "datetime2");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500), "nvarchar(500)");

                    // Environment and Status are required int columns, with their meaning held in
                    // application code.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("Environment"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<bool>("IsEnabled"), "bit");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("LastCheck"), "datetime2");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100), "nvarchar(100)");

                    // ServerEdition is int? and nullable, unlike Environment and Status, so a
                    // server row can be saved with no edition.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int?>("ServerEdition"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("Status"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("Tags")
                        .IsRequired()
                        .HasMaxLength(1000), "nvarchar(1000)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("UpdatedAt"), "datetime2");

                    b.HasKey("Id");

                    b.HasIndex("Environment");

                    b.HasIndex("IsEnabled");

                    // Name is unique, so two registered servers cannot share a name; a duplicate
                    // insert fails with a unique-key violation.
                    b.HasIndex("Name")
                        .IsUnique();

                    b.HasIndex("Status");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "SqlServerInstances");
                });

            // Per-file storage snapshots. Size figures are bigint megabytes, and the latency and
            // free-space figures are floats.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.StorageHistory", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("Id")
                        .ValueGeneratedOnAdd(), "bigint");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("AutoGrowthMB"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("DatabaseName")
                        .IsRequired()
                        .HasMaxLength(128), "nvarchar(128)");

                    // FileName is capped at 260 characters and PhysicalName at 500; FileType
                    // allows only 10.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("FileName")
                        .IsRequired()
                        .HasMaxLength(260), "nvarchar(260)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("FileType")
                        .IsRequired()
                        .HasMaxLength(10), "nvarchar(10)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("FreeSpacePercent"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<bool>("IsPercentGrowth"), "bit");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("PhysicalName")
                        .IsRequired()
                        .HasMaxLength(500), "nvarchar(500)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("ReadLatencyMs"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ServerId")
                        .IsRequired()
                        .HasMaxLength(50), "nvarchar(50)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("SizeMB"), "bigint");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("Timestamp"), "datetime2");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("UsedMB"), "bigint");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("VlfCount"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("WriteLatencyMs"), "float");

                    b.HasKey("Id");

                    b.HasIndex("ServerId");

                    b.HasIndex("Timestamp");

                    // (ServerId, DatabaseName, Timestamp) serves one database's file history on
                    // one server in time order.
                    b.HasIndex("ServerId", "DatabaseName", "Timestamp");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "StorageHistories");
                });

            // tempdb usage snapshots per server, with page counts as int and sizes as bigint
            // megabytes.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.TempDbUsageHistory", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("Id")
                        .ValueGeneratedOnAdd(), "bigint");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("AllocationContentionCount"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("FileCount"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("FreeSpacePercent"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("InternalObjectPageCount"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ServerId")
                        .IsRequired()
                        .HasMaxLength(50), "nvarchar(50)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("Timestamp"), "datetime2");

                    // TopConsumerSpids is one required string of up to 2000 characters rather than
                    // a child table.
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("TopConsumerSpids")
                        .IsRequired()
                        .HasMaxLength(2000), "nvarchar(2000)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("TotalSizeMB"), "bigint");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("UsedMB"), "bigint");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("UserObjectPageCount"), "int");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("VersionStorePageCount"), "int");

                    b.HasKey("Id");

                    b.HasIndex("ServerId");

                    b.HasIndex("Timestamp");

                    // (ServerId, Timestamp) serves one server's snapshots in time order.
                    b.HasIndex("ServerId", "Timestamp");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "TempDbUsageHistories");
                });

            // Wait statistics per server, wait type and AggregationPeriod. WaitingTasksCount is
            // bigint, and the times and percentage are floats.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.WaitStatisticsHistory", b =>
                {
                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<int>("Id")
                        .ValueGeneratedOnAdd(), "int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("AggregationPeriod")
                        .IsRequired()
                        .HasMaxLength(20), "nvarchar(20)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("MaxWaitTimeMs"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("PercentageOfTotal"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("ServerId")
                        .IsRequired()
                        .HasMaxLength(50), "nvarchar(50)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("SignalWaitTimeMs"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<DateTime>("Timestamp"), "datetime2");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<double>("WaitTimeMs"), "float");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<string>("WaitType")
                        .IsRequired()
                        .HasMaxLength(60), "nvarchar(60)");

                    RelationalPropertyBuilderExtensions.HasColumnType(b.Property<long>("WaitingTasksCount"), "bigint");

                    b.HasKey("Id");

                    b.HasIndex("AggregationPeriod");

                    b.HasIndex("ServerId");

                    b.HasIndex("Timestamp");

                    // WaitType has its own index for queries on one wait type across servers and
                    // periods.
                    b.HasIndex("WaitType");

                    b.HasIndex("ServerId", "Timestamp");

                    RelationalEntityTypeBuilderExtensions.ToTable(b, "WaitStatisticsHistories");
                });

            // The remaining blocks reopen entity types configured above to add their
            // relationships; calling Entity with a name already in the model extends that entity.
            // Here each role claim must reference an existing role, deleting a role deletes its
            // claims by cascade, and the null argument with the empty WithMany means neither side
            // has a navigation property.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityRoleClaim<string>", b =>
                {
                    b.HasOne("Microsoft.AspNetCore.Identity.IdentityRole", null)
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Each user claim must reference an existing user, and deleting the user deletes its
            // claims by cascade.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserClaim<string>", b =>
                {
                    b.HasOne("SqlServerHealthMonitor.Models.ApplicationUser", null)
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Logins follow the same rule: deleting a user removes its external logins.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserLogin<string>", b =>
                {
                    b.HasOne("SqlServerHealthMonitor.Models.ApplicationUser", null)
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // A user-role row depends on both a role and a user. Deleting either one removes the
            // row by cascade, so existing role assignments never block deleting a role or a user.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserRole<string>", b =>
                {
                    b.HasOne("Microsoft.AspNetCore.Identity.IdentityRole", null)
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Second required foreign key on the same join row, this time to the user.
                    b.HasOne("SqlServerHealthMonitor.Models.ApplicationUser", null)
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Tokens are removed together with their user by cascade.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserToken<string>", b =>
                {
                    b.HasOne("SqlServerHealthMonitor.Models.ApplicationUser", null)
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Restrict, unlike the cascades above: deleting an AlertRule that still has
            // AlertInstance rows is refused, so those instances must be removed or moved to
            // another rule first.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.AlertInstance", b =>
                {
                    b.HasOne("SqlServerHealthMonitor.Models.AlertRule", "AlertRule")
                        .WithMany()
                        .HasForeignKey("AlertRuleId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Exposes AlertInstance.AlertRule as the reference navigation for this key, so
                    // the rule can be loaded along with an instance, for example through Include.
                    b.Navigation("AlertRule");
                });

            // Deleting a SqlServerInstance deletes all of its PerformanceHistory rows by cascade,
            // and a row whose ServerId has no matching instance is refused on insert. The other
            // tables that carry a ServerId have no such constraint in this model.
            modelBuilder.Entity("SqlServerHealthMonitor.Models.PerformanceHistory", b =>
                {
                    b.HasOne("SqlServerHealthMonitor.Models.SqlServerInstance", null)
                        .WithMany()
                        .HasForeignKey("ServerId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });
        }
    }
}
