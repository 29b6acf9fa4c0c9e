/*
 * Creates the storage for Query Store collection results: one table of collection runs, plus two
 * child tables of per-query regressions and per-database skips that point back to their run
 * through RunId. Up creates the run table first so the foreign keys of both child tables have a
 * table to reference, then adds the indexes once all three tables exist. Down undoes this in
 * reverse, dropping both child tables before the run table. Every table uses a bigint identity key
 * that starts at 1 and increases by 1.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace SqlServerHealthMonitor.Migrations
{
    public partial class AddQueryStoreCollection : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // One row per collection run. CompletedAt and ErrorMessage are the only nullable
            // columns, so a run row can be saved without a completion time or error text. Status
            // is stored as a plain int, so its meaning comes from the application's numbering.
            migrationBuilder.CreateTable(
                name: "QueryStoreCollectionRuns",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    StartedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CompletedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    TriggeredManually = table.Column<bool>(type: "bit", nullable: false),
                    LookbackHours = table.Column<int>(type: "int", nullable: false),
                    ItemCount = table.Column<int>(type: "int", nullable: false),
                    DatabasesScanned = table.Column<int>(type: "int", nullable: false),
                    DatabasesSkipped = table.Column<int>(type: "int", nullable: false),
                    ErrorMessage = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true)
                },
                constraints: table =>
                {
                    // This Id is the value that RunId in both child tables must match.
                    table.PrimaryKey("PK_QueryStoreCollectionRuns", x => x.Id);
                });

            // Each row compares a query's current plan with a baseline plan, storing duration, CPU
            // and execution counts for both sides. RegressionFactor and
            // EstimatedImpactSecondsPerHour are stored as given, not computed by the database. SQL
            // Server rejects text longer than the declared lengths, for example more than 500
            // characters in QueryTextSample, so values must be cut to fit before saving.
            migrationBuilder.CreateTable(
                name: "QueryStoreRegressions",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RunId = table.Column<long>(type: "bigint", nullable: false),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    DatabaseName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    QueryId = table.Column<long>(type: "bigint", nullable: false),
                    QueryHash = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ObjectName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    QueryTextSample = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    CurrentPlanId = table.Column<long>(type: "bigint", nullable: false),
                    BaselinePlanId = table.Column<long>(type: "bigint", nullable: false),
                    CurrentAvgDurationMs = table.Column<double>(type: "float", nullable: false),
                    BaselineAvgDurationMs = table.Column<double>(type: "float", nullable: false),
                    CurrentAvgCpuMs = table.Column<double>(type: "float", nullable: false),
                    BaselineAvgCpuMs = table.Column<double>(type: "float", nullable: false),
                    CurrentExecutions = table.Column<long>(type: "bigint", nullable: false),
                    BaselineExecutions = table.Column<long>(type: "bigint", nullable: false),
                    RegressionFactor = table.Column<double>(type: "float", nullable: false),
                    EstimatedImpactSecondsPerHour = table.Column<double>(type: "float", nullable: false),
                    CurrentFirstSeenUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    BaselineLastSeenUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CurrentPlanIsForced = table.Column<bool>(type: "bit", nullable: false),
                    ForceFailureReason = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_QueryStoreRegressions", x => x.Id);
                    // A regression row can only be inserted for a run that already exists. Because
                    // of the cascade, deleting a run also deletes all of its regressions.
                    table.ForeignKey(
                        name: "FK_QueryStoreRegressions_QueryStoreCollectionRuns_RunId",
                        column: x => x.RunId,
                        principalTable: "QueryStoreCollectionRuns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row records one database that a run did not scan, with a numeric Reason code,
            // optional Detail text and the elapsed time in milliseconds.
            migrationBuilder.CreateTable(
                name: "QueryStoreSkips",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RunId = table.Column<long>(type: "bigint", nullable: false),
                    DatabaseName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Reason = table.Column<int>(type: "int", nullable: false),
                    Detail = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    ElapsedMs = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_QueryStoreSkips", x => x.Id);
                    // The cascade works as for regressions: deleting a run removes its skip rows
                    // too.
                    table.ForeignKey(
                        name: "FK_QueryStoreSkips_QueryStoreCollectionRuns_RunId",
                        column: x => x.RunId,
                        principalTable: "QueryStoreCollectionRuns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ServerId is the leading column, so this index supports finding one server's runs
            // within a range of start times.
            migrationBuilder.CreateIndex(
                name: "IX_QueryStoreCollectionRuns_ServerId_StartedAt",
                table: "QueryStoreCollectionRuns",
                columns: new[] { "ServerId", "StartedAt" });

            // This separate index is needed for filtering by time across all servers, because the
            // composite index above can't seek on StartedAt alone while it is the second column.
            migrationBuilder.CreateIndex(
                name: "IX_QueryStoreCollectionRuns_StartedAt",
                table: "QueryStoreCollectionRuns",
                column: "StartedAt");

            // Indexing the foreign key column keeps lookups of a run's regressions, and cascade
            // deletes, from scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_QueryStoreRegressions_RunId",
                table: "QueryStoreRegressions",
                column: "RunId");

            // Supports looking up regressions for one server, or for one database on that server.
            migrationBuilder.CreateIndex(
                name: "IX_QueryStoreRegressions_ServerId_DatabaseName",
                table: "QueryStoreRegressions",
                columns: new[] { "ServerId", "DatabaseName" });

            // Gives the skip table's foreign key the same kind of index as the regressions table.
            migrationBuilder.CreateIndex(
                name: "IX_QueryStoreSkips_RunId",
                table: "QueryStoreSkips",
                column: "RunId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both child tables are dropped first, because their foreign keys would block dropping
            // QueryStoreCollectionRuns. A null schema means the default schema is used.
            migrationBuilder.DropTable("QueryStoreRegressions", null);
            migrationBuilder.DropTable("QueryStoreSkips", null);
            migrationBuilder.DropTable("QueryStoreCollectionRuns", null);
        }
    }
}
