/*
 * Creates the storage for per-login activity tracking as an Entity Framework Core migration: a
 * baseline table of rows-returned statistics per server, login, weekday and hour, a table of
 * captured activity snapshots, and a table of detected anomalies. Up builds the three tables first
 * and then adds their indexes, since each index needs its table to exist. Down drops the same
 * three tables, which also removes their indexes.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SqlServerHealthMonitor.Migrations
{
    public partial class AddLoginActivityMonitoring : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each baseline row holds a mean and standard deviation of rows returned as float (a
            // C# double) plus a SampleCount for one server, login, DayOfWeek and Hour bucket. The
            // unique index created further down allows only one row per bucket.
            migrationBuilder.CreateTable(
                name: "LoginActivityBaselines",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    LoginName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    DayOfWeek = table.Column<int>(type: "int", nullable: false),
                    Hour = table.Column<int>(type: "int", nullable: false),
                    AvgRowsReturned = table.Column<double>(type: "float", nullable: false),
                    StdDevRowsReturned = table.Column<double>(type: "float", nullable: false),
                    SampleCount = table.Column<int>(type: "int", nullable: false),
                    LastUpdated = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LoginActivityBaselines", x => x.Id);
                });

            // Each snapshot row records counters for one server and login at CapturedAt over a
            // span of WindowSeconds. Only TopHost and TopProgram may be null; every counter column
            // is required.
            migrationBuilder.CreateTable(
                name: "LoginActivitySnapshots",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    LoginName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    CapturedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    WindowSeconds = table.Column<int>(type: "int", nullable: false),
                    Sessions = table.Column<int>(type: "int", nullable: false),
                    ActiveRequests = table.Column<int>(type: "int", nullable: false),
                    RowsReturned = table.Column<long>(type: "bigint", nullable: false),
                    LogicalReads = table.Column<long>(type: "bigint", nullable: false),
                    CpuMs = table.Column<long>(type: "bigint", nullable: false),
                    DistinctHosts = table.Column<int>(type: "int", nullable: false),
                    DistinctPrograms = table.Column<int>(type: "int", nullable: false),
                    TopHost = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    TopProgram = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LoginActivitySnapshots", x => x.Id);
                });

            // Anomaly rows keep the observed and expected row counts together with the weekday and
            // hour bucket they were judged against. Sigma, AcknowledgedAt and AcknowledgedBy are
            // the only nullable non-text columns here, so a newly inserted, unacknowledged row can
            // leave all three null.
            migrationBuilder.CreateTable(
                name: "LoginAnomalies",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    LoginName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    DetectedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    DayOfWeek = table.Column<int>(type: "int", nullable: false),
                    Hour = table.Column<int>(type: "int", nullable: false),
                    Level = table.Column<int>(type: "int", nullable: false),
                    Reason = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                    ObservedRows = table.Column<double>(type: "float", nullable: false),
                    ExpectedRows = table.Column<double>(type: "float", nullable: false),
                    Sigma = table.Column<double>(type: "float", nullable: true),
                    Sessions = table.Column<int>(type: "int", nullable: false),
                    LogicalReads = table.Column<long>(type: "bigint", nullable: false),
                    DistinctHosts = table.Column<int>(type: "int", nullable: false),
                    TopHost = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    TopProgram = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    AcknowledgedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    AcknowledgedBy = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LoginAnomalies", x => x.Id);
                });

            // Because this index is unique, a second insert with the same ServerId, LoginName,
            // DayOfWeek and Hour fails with a key violation. Refreshing a baseline must therefore
            // update the existing row rather than add a new one.
            migrationBuilder.CreateIndex(
                name: "IX_LoginActivityBaselines_ServerId_LoginName_DayOfWeek_Hour",
                table: "LoginActivityBaselines",
                columns: new[] { "ServerId", "LoginName", "DayOfWeek", "Hour" },
                unique: true);

            // With CapturedAt alone as the key, time-range queries that do not filter by server
            // can still use an index.
            migrationBuilder.CreateIndex(
                name: "IX_LoginActivitySnapshots_CapturedAt",
                table: "LoginActivitySnapshots",
                column: "CapturedAt");

            // Serves lookups for one server over a time range. The index at 103 cannot do this
            // efficiently, because its second column is LoginName rather than CapturedAt.
            migrationBuilder.CreateIndex(
                name: "IX_LoginActivitySnapshots_ServerId_CapturedAt",
                table: "LoginActivitySnapshots",
                columns: new[] { "ServerId", "CapturedAt" });

            // Covers a single login's history on one server ordered by time, for example all
            // snapshots of one login on one server after a given CapturedAt.
            migrationBuilder.CreateIndex(
                name: "IX_LoginActivitySnapshots_ServerId_LoginName_CapturedAt",
                table: "LoginActivitySnapshots",
                columns: new[] { "ServerId", "LoginName", "CapturedAt" });

            // Lets anomaly lists for one server be filtered or sorted by DetectedAt without
            // scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_LoginAnomalies_ServerId_DetectedAt",
                table: "LoginAnomalies",
                columns: new[] { "ServerId", "DetectedAt" });
        }

        /// <summary>
        /// None of the three tables has a foreign key to another, so they can be dropped in any
        /// order.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "LoginActivityBaselines");

            migrationBuilder.DropTable(
                name: "LoginActivitySnapshots");

            migrationBuilder.DropTable(
                name: "LoginAnomalies");
        }
    }
}
