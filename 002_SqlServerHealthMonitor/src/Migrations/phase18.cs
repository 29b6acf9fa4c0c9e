/*
 * Extends the monitoring database schema. Up creates six per-server snapshot tables (availability
 * groups, backups, blocking, deadlocks, storage files and tempdb usage) and one metric-baseline
 * table, then indexes them and adds columns to AlertRules and SqlServerInstances. Each new table
 * has a bigint identity key and a ServerId of up to 50 characters. All of them except
 * MetricBaselines also carry a datetime2 Timestamp. Tables are created before their indexes,
 * because CreateIndex needs the table to exist. Down drops every table and column that Up added,
 * so any rows or values written to them are lost on revert.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SqlServerHealthMonitor.Migrations
{
    /// <inheritdoc />
    public partial class phase18 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row records the state of one replica and database within an availability group,
            // for one server at one Timestamp. The identity annotation makes the database assign
            // Id starting at 1 and stepping by 1, so inserts leave Id unset. Every other column is
            // NOT NULL, and strings longer than their maxLength are rejected by SQL Server.
            migrationBuilder.CreateTable(
                name: "AvailabilityGroupStatuses",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Timestamp = table.Column<DateTime>(type: "datetime2", nullable: false),
                    AgName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    ReplicaName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    DatabaseName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Role = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    AvailabilityMode = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                    FailoverMode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    SynchronizationState = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                    ConnectionState = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    IsLocal = table.Column<bool>(type: "bit", nullable: false),
                    IsFailoverReady = table.Column<bool>(type: "bit", nullable: false),
                    LogSendQueueSizeKB = table.Column<long>(type: "bigint", nullable: false),
                    RedoQueueSizeKB = table.Column<long>(type: "bigint", nullable: false),
                    EstimatedRecoveryTimeSeconds = table.Column<double>(type: "float", nullable: false)
                },
                constraints: table =>
                {
                    // The key is Id alone, so nothing in the schema prevents two rows with the
                    // same server, group, replica, database and Timestamp.
                    table.PrimaryKey("PK_AvailabilityGroupStatuses", x => x.Id);
                });

            // Holds one row per backup. ErrorMessage is NOT NULL, so a successful backup still
            // needs a non-null string, such as an empty one, stored there.
            migrationBuilder.CreateTable(
                name: "BackupHistories",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Timestamp = table.Column<DateTime>(type: "datetime2", nullable: false),
                    DatabaseName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    BackupType = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    BackupStartDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    BackupFinishDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    DurationSeconds = table.Column<double>(type: "float", nullable: false),
                    BackupSizeMB = table.Column<long>(type: "bigint", nullable: false),
                    CompressedSizeMB = table.Column<long>(type: "bigint", nullable: false),
                    IsCompressed = table.Column<bool>(type: "bit", nullable: false),
                    DeviceType = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    PhysicalDeviceName = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    IsSuccessful = table.Column<bool>(type: "bit", nullable: false),
                    ErrorMessage = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is unique here; repeated backups of the same database are separate
                    // rows distinguished by Id and Timestamp.
                    table.PrimaryKey("PK_BackupHistories", x => x.Id);
                });

            // Holds one row per head blocker per sample. The blocked sessions are kept as a single
            // BlockedSpids string of at most 2000 characters, with their count in
            // BlockedSessionCount, rather than as separate rows. HeadBlockerQueryText is capped at
            // 4000 characters.
            migrationBuilder.CreateTable(
                name: "BlockingHistories",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Timestamp = table.Column<DateTime>(type: "datetime2", nullable: false),
                    HeadBlockerSpid = table.Column<int>(type: "int", nullable: false),
                    HeadBlockerLoginName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    HeadBlockerHostName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    HeadBlockerDatabaseName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    HeadBlockerQueryText = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: false),
                    BlockedSessionCount = table.Column<int>(type: "int", nullable: false),
                    BlockedSpids = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: false),
                    MaxWaitTimeSeconds = table.Column<double>(type: "float", nullable: false),
                    WaitType = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BlockingHistories", x => x.Id);
                });

            // DeadlockXml and DeadlockGraphJson are nvarchar(max), so a large deadlock graph fits
            // without a length cap. Both columns are still NOT NULL.
            migrationBuilder.CreateTable(
                name: "DeadlockHistories",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Timestamp = table.Column<DateTime>(type: "datetime2", nullable: false),
                    DeadlockXml = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    DeadlockGraphJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    VictimSpid = table.Column<int>(type: "int", nullable: false),
                    ProcessCount = table.Column<int>(type: "int", nullable: false),
                    DatabaseNames = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    WaitResources = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeadlockHistories", x => x.Id);
                });

            // Has no Timestamp column; LastUpdated marks when a row's AvgValue, StdDev and
            // SampleCount were last written. The unique index below allows only one row per
            // server, metric, DayOfWeek and Hour.
            migrationBuilder.CreateTable(
                name: "MetricBaselines",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    MetricName = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    DayOfWeek = table.Column<int>(type: "int", nullable: false),
                    Hour = table.Column<int>(type: "int", nullable: false),
                    AvgValue = table.Column<double>(type: "float", nullable: false),
                    StdDev = table.Column<double>(type: "float", nullable: false),
                    SampleCount = table.Column<int>(type: "int", nullable: false),
                    LastUpdated = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MetricBaselines", x => x.Id);
                });

            // DiskFreePercent and VolumeMountPoint are the only nullable columns among the new
            // tables, so a file row can be stored when volume data is absent. VolumeMountPoint is
            // nvarchar(max), while FileName is capped at 260 characters.
            migrationBuilder.CreateTable(
                name: "StorageHistories",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Timestamp = table.Column<DateTime>(type: "datetime2", nullable: false),
                    DatabaseName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    FileName = table.Column<string>(type: "nvarchar(260)", maxLength: 260, nullable: false),
                    FileType = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    PhysicalName = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    SizeMB = table.Column<long>(type: "bigint", nullable: false),
                    UsedMB = table.Column<long>(type: "bigint", nullable: false),
                    FreeSpacePercent = table.Column<double>(type: "float", nullable: false),
                    AutoGrowthMB = table.Column<int>(type: "int", nullable: false),
                    IsPercentGrowth = table.Column<bool>(type: "bit", nullable: false),
                    VlfCount = table.Column<int>(type: "int", nullable: false),
                    ReadLatencyMs = table.Column<double>(type: "float", nullable: false),
                    WriteLatencyMs = table.Column<double>(type: "float", nullable: false),
                    DiskFreePercent = table.Column<double>(type: "float", nullable: true),
                    VolumeMountPoint = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // As in the other new tables, the key is the identity Id, not the file
                    // identity, so each sample of a file is a new row.
                    table.PrimaryKey("PK_StorageHistories", x => x.Id);
                });

            // The page counts and FileCount are int, while sizes in MB are bigint.
            // TopConsumerSpids holds its session list as one string of up to 2000 characters.
            migrationBuilder.CreateTable(
                name: "TempDbUsageHistories",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Timestamp = table.Column<DateTime>(type: "datetime2", nullable: false),
                    TotalSizeMB = table.Column<long>(type: "bigint", nullable: false),
                    UsedMB = table.Column<long>(type: "bigint", nullable: false),
                    FreeSpacePercent = table.Column<double>(type: "float", nullable: false),
                    UserObjectPageCount = table.Column<int>(type: "int", nullable: false),
                    InternalObjectPageCount = table.Column<int>(type: "int", nullable: false),
                    VersionStorePageCount = table.Column<int>(type: "int", nullable: false),
                    FileCount = table.Column<int>(type: "int", nullable: false),
                    AllocationContentionCount = table.Column<int>(type: "int", nullable: false),
                    TopConsumerSpids = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: false)
                },
                constraints: table =>
                {
                    // Each row is one tempdb sample for a server, identified only by Id.
                    table.PrimaryKey("PK_TempDbUsageHistories", x => x.Id);
                });

            // Serves lookups that filter on ServerId alone for this table.
            migrationBuilder.CreateIndex(
                name: "IX_AvailabilityGroupStatuses_ServerId",
                table: "AvailabilityGroupStatuses",
                column: "ServerId");

            // Rows are ordered by ServerId, then AgName, then Timestamp. This serves a time range
            // for one group on one server, but it cannot seek on AgName or Timestamp without a
            // ServerId value.
            migrationBuilder.CreateIndex(
                name: "IX_AvailabilityGroupStatuses_ServerId_AgName_Timestamp",
                table: "AvailabilityGroupStatuses",
                columns: new[] { "ServerId", "AgName", "Timestamp" });

            // Because the composite index leads with ServerId, queries that filter only by time
            // across all servers need this separate Timestamp index.
            migrationBuilder.CreateIndex(
                name: "IX_AvailabilityGroupStatuses_Timestamp",
                table: "AvailabilityGroupStatuses",
                column: "Timestamp");

            // Lets queries filter backups by BackupType without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_BackupHistories_BackupType",
                table: "BackupHistories",
                column: "BackupType");

            migrationBuilder.CreateIndex(
                name: "IX_BackupHistories_ServerId",
                table: "BackupHistories",
                column: "ServerId");

            // Serves one database's backup history on one server within a Timestamp range.
            migrationBuilder.CreateIndex(
                name: "IX_BackupHistories_ServerId_DatabaseName_Timestamp",
                table: "BackupHistories",
                columns: new[] { "ServerId", "DatabaseName", "Timestamp" });

            // Covers time-only filters across servers, which the composite index cannot seek.
            migrationBuilder.CreateIndex(
                name: "IX_BackupHistories_Timestamp",
                table: "BackupHistories",
                column: "Timestamp");

            migrationBuilder.CreateIndex(
                name: "IX_BlockingHistories_ServerId",
                table: "BlockingHistories",
                column: "ServerId");

            // Serves one server's blocking events within a time range.
            migrationBuilder.CreateIndex(
                name: "IX_BlockingHistories_ServerId_Timestamp",
                table: "BlockingHistories",
                columns: new[] { "ServerId", "Timestamp" });

            migrationBuilder.CreateIndex(
                name: "IX_BlockingHistories_Timestamp",
                table: "BlockingHistories",
                column: "Timestamp");

            migrationBuilder.CreateIndex(
                name: "IX_DeadlockHistories_ServerId",
                table: "DeadlockHistories",
                column: "ServerId");

            // Serves one server's deadlocks within a time range, with the Timestamp index below
            // covering queries across all servers.
            migrationBuilder.CreateIndex(
                name: "IX_DeadlockHistories_ServerId_Timestamp",
                table: "DeadlockHistories",
                columns: new[] { "ServerId", "Timestamp" });

            migrationBuilder.CreateIndex(
                name: "IX_DeadlockHistories_Timestamp",
                table: "DeadlockHistories",
                column: "Timestamp");

            migrationBuilder.CreateIndex(
                name: "IX_MetricBaselines_ServerId",
                table: "MetricBaselines",
                column: "ServerId");

            // Being unique, this index makes a second insert for the same ServerId, MetricName,
            // DayOfWeek and Hour fail, so a baseline slot has to be updated rather than added
            // again. The schema does not bound DayOfWeek or Hour. If they stay within 0–6 and
            // 0–23, one server and metric pair has at most 7 × 24 = 168 rows.
            migrationBuilder.CreateIndex(
                name: "IX_MetricBaselines_ServerId_MetricName_DayOfWeek_Hour",
                table: "MetricBaselines",
                columns: new[] { "ServerId", "MetricName", "DayOfWeek", "Hour" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_StorageHistories_ServerId",
                table: "StorageHistories",
                column: "ServerId");

            // Serves one database's file samples on one server over a Timestamp range.
            migrationBuilder.CreateIndex(
                name: "IX_StorageHistories_ServerId_DatabaseName_Timestamp",
                table: "StorageHistories",
                columns: new[] { "ServerId", "DatabaseName", "Timestamp" });

            migrationBuilder.CreateIndex(
                name: "IX_StorageHistories_Timestamp",
                table: "StorageHistories",
                column: "Timestamp");

            migrationBuilder.CreateIndex(
                name: "IX_TempDbUsageHistories_ServerId",
                table: "TempDbUsageHistories",
                column: "ServerId");

            // Serves one server's tempdb samples over a time range.
            migrationBuilder.CreateIndex(
                name: "IX_TempDbUsageHistories_ServerId_Timestamp",
                table: "TempDbUsageHistories",
                columns: new[] { "ServerId", "Timestamp" });

            migrationBuilder.CreateIndex(
                name: "IX_TempDbUsageHistories_Timestamp",
                table: "TempDbUsageHistories",
                column: "Timestamp");

            // AlertRules must already exist when Up runs. Because the column is NOT NULL, SQL
            // Server needs the default to fill rows already in the table, so every existing rule
            // gets Condition "GreaterThan".
            migrationBuilder.AddColumn<string>(
                name: "Condition",
                table: "AlertRules",
                type: "nvarchar(20)", maxLength: 20, nullable: false, defaultValue: "GreaterThan");

            // Existing rules get UseBaseline false, because a NOT NULL column added to a table
            // with rows needs a default.
            migrationBuilder.AddColumn<bool>(
                name: "UseBaseline",
                table: "AlertRules",
                type: "bit", nullable: false, defaultValue: false);

            // Existing rules get DeviationSigma 0.0 for the same reason.
            migrationBuilder.AddColumn<double>(
                name: "DeviationSigma",
                table: "AlertRules",
                type: "float", nullable: false, defaultValue: 0.0);

            // Nullable and without a default, so every existing rule has NULL here until a value
            // is written.
            migrationBuilder.AddColumn<double>(
                name: "WarningThreshold",
                table: "AlertRules",
                type: "float", nullable: true);

            // Like WarningThreshold, existing rules start with NULL.
            migrationBuilder.AddColumn<double>(
                name: "CriticalThreshold",
                table: "AlertRules",
                type: "float", nullable: true);

            // Nullable int with no default, so every existing instance row gets NULL.
            migrationBuilder.AddColumn<int>(
                name: "ServerEdition",
                table: "SqlServerInstances",
                type: "int", nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops its indexes and primary key, so Down needs no DropIndex
            // calls. None of these tables has a foreign key to another, so their drop order does
            // not matter.
            migrationBuilder.DropTable(
                name: "AvailabilityGroupStatuses");

            migrationBuilder.DropTable(
                name: "BackupHistories");

            migrationBuilder.DropTable(
                name: "BlockingHistories");

            migrationBuilder.DropTable(
                name: "DeadlockHistories");

            migrationBuilder.DropTable(
                name: "MetricBaselines");

            migrationBuilder.DropTable(
                name: "StorageHistories");

            migrationBuilder.DropTable(
                name: "TempDbUsageHistories");

            // Removes ServerEdition and its values; the rest of the SqlServerInstances table
            // stays.
            migrationBuilder.DropColumn(
                name: "ServerEdition",
                table: "SqlServerInstances");

            // The AlertRules columns are dropped in a different order from the one Up added them
            // in. Each column is independent, so the order has no effect. Dropping Condition also
            // removes the default constraint that AddColumn created for it.
            migrationBuilder.DropColumn(
                name: "Condition",
                table: "AlertRules");

            migrationBuilder.DropColumn(
                name: "CriticalThreshold",
                table: "AlertRules");

            // Dropping DeviationSigma discards any sigma values stored after Up ran.
            migrationBuilder.DropColumn(
                name: "DeviationSigma",
                table: "AlertRules");

            migrationBuilder.DropColumn(
                name: "UseBaseline",
                table: "AlertRules");

            // With this last drop, AlertRules has none of the five columns that Up added.
            migrationBuilder.DropColumn(
                name: "WarningThreshold",
                table: "AlertRules");
        }
    }
}
