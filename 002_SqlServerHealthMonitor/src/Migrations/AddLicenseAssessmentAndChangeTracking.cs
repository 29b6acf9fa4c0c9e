/*
 * Schema migration that adds five tables: per-server harvest progress, license assessments with
 * their feature blockers, detected server change events, and captured configuration baselines. Up
 * creates all tables first and then the indexes, so each index targets a table that already
 * exists. The blockers table is created after LicenseAssessments because its foreign key points
 * there. Down removes the same five tables, dropping blockers before assessments. No rows are
 * inserted, so every table starts empty.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SqlServerHealthMonitor.Migrations
{
    /// <inheritdoc />
    public partial class AddLicenseAssessmentAndChangeTracking : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // ServerId is the whole primary key, so this table holds at most one row per server.
            // LastHarvestAt is required, but LastSuccessAt and LastError are nullable, so a row
            // can record a harvest attempt before any attempt has succeeded.
            migrationBuilder.CreateTable(
                name: "ChangeHarvestStates",
                columns: table => new
                {
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    LastHarvestAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    LastSuccessAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    LastError = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    DefaultTraceUnavailable = table.Column<bool>(type: "bit", nullable: false),
                    LastTraceEventAt = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    // Because the key is a 50-character string, any ServerId longer than 50
                    // characters cannot be stored here. The same length is used for ServerId in
                    // every other table in this migration.
                    table.PrimaryKey("PK_ChangeHarvestStates", x => x.ServerId);
                });

            // Each row is one assessment taken at AssessedAt, and a server can have many rows over
            // time. SocketCount, CoresPerSocket, the CPU utilisation figures and
            // EstimatedAnnualSavings are nullable, so an assessment can be stored when those
            // values could not be obtained. ErrorMessage gives space to record a failure alongside
            // the rest of the row.
            migrationBuilder.CreateTable(
                name: "LicenseAssessments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    AssessedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Edition = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    EngineEdition = table.Column<int>(type: "int", nullable: false),
                    ProductVersion = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    ProductLevel = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    ProductUpdateLevel = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    MajorVersion = table.Column<int>(type: "int", nullable: false),
                    CpuCount = table.Column<int>(type: "int", nullable: false),
                    SocketCount = table.Column<int>(type: "int", nullable: true),
                    CoresPerSocket = table.Column<int>(type: "int", nullable: true),
                    PhysicalMemoryMB = table.Column<long>(type: "bigint", nullable: false),
                    MaxServerMemoryMB = table.Column<long>(type: "bigint", nullable: false),
                    DatabaseCount = table.Column<int>(type: "int", nullable: false),
                    DatabasesScanned = table.Column<int>(type: "int", nullable: false),
                    DatabasesSkipped = table.Column<int>(type: "int", nullable: false),
                    LicensableCores = table.Column<int>(type: "int", nullable: false),
                    CorePacks = table.Column<int>(type: "int", nullable: false),
                    Verdict = table.Column<int>(type: "int", nullable: false),
                    EstimatedAnnualSavings = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    Currency = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    AvgCpuPercent = table.Column<double>(type: "float", nullable: true),
                    PeakCpuPercent = table.Column<double>(type: "float", nullable: true),
                    UtilisationSampleCount = table.Column<int>(type: "int", nullable: false),
                    ErrorMessage = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true)
                },
                constraints: table =>
                {
                    // Id is an identity starting at 1 and stepping by 1, so the first assessment
                    // gets Id 1 and the next gets 2. LicenseFeatureBlockers refers to these Ids.
                    table.PrimaryKey("PK_LicenseAssessments", x => x.Id);
                });

            // Id is a bigint identity rather than int, giving this table a larger key range than
            // LicenseAssessments. OccurredAt and DetectedAt are both required, so each event
            // carries both times.
            migrationBuilder.CreateTable(
                name: "ServerChangeEvents",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    OccurredAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    DetectedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Category = table.Column<int>(type: "int", nullable: false),
                    Severity = table.Column<int>(type: "int", nullable: false),
                    DatabaseName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    ObjectName = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                    ChangeType = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    OldValue = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: true),
                    NewValue = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: true),
                    LoginName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    HostName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    ApplicationName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    Source = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Fingerprint = table.Column<string>(type: "nvarchar(700)", maxLength: 700, nullable: false)
                },
                constraints: table =>
                {
                    // Fingerprint is a required string of up to 700 characters. It is indexed
                    // together with ServerId further down.
                    table.PrimaryKey("PK_ServerChangeEvents", x => x.Id);
                });

            // Each row stores one setting value for a server under a Scope and SettingKey, stamped
            // with CapturedAt. DatabaseName is nullable, so settings that belong to no single
            // database are stored with it empty.
            migrationBuilder.CreateTable(
                name: "ServerConfigBaselines",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Scope = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    SettingKey = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                    DatabaseName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    Value = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                    CapturedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // The key is only the identity Id, so the schema does not stop a server from
                    // having several rows with the same Scope and SettingKey.
                    table.PrimaryKey("PK_ServerConfigBaselines", x => x.Id);
                });

            // This table must be created after LicenseAssessments, because the foreign key
            // declared below names that table as its principal.
            migrationBuilder.CreateTable(
                name: "LicenseFeatureBlockers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AssessmentId = table.Column<int>(type: "int", nullable: false),
                    Scope = table.Column<int>(type: "int", nullable: false),
                    DatabaseName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    FeatureName = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: false),
                    BlocksStandard = table.Column<bool>(type: "bit", nullable: false),
                    Reason = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false)
                },
                constraints: table =>
                {
                    // Scope is stored as an int here, while ServerConfigBaselines stores its Scope
                    // as text, so the two columns cannot be compared directly.
                    table.PrimaryKey("PK_LicenseFeatureBlockers", x => x.Id);
                    // With cascade delete, removing an assessment row makes SQL Server remove all
                    // of its blocker rows in the same statement. Inserting a blocker whose
                    // AssessmentId matches no assessment is rejected.
                    table.ForeignKey(
                        name: "FK_LicenseFeatureBlockers_LicenseAssessments_AssessmentId",
                        column: x => x.AssessmentId,
                        principalTable: "LicenseAssessments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This index covers AssessedAt alone, so range queries over assessment time across all
            // servers can seek on it without knowing a ServerId.
            migrationBuilder.CreateIndex(
                name: "IX_LicenseAssessments_AssessedAt",
                table: "LicenseAssessments",
                column: "AssessedAt");

            // ServerId leads this index, so it serves per-server lookups ordered or filtered by
            // AssessedAt. Queries on AssessedAt alone cannot seek on it, which is what the index
            // above covers.
            migrationBuilder.CreateIndex(
                name: "IX_LicenseAssessments_ServerId_AssessedAt",
                table: "LicenseAssessments",
                columns: new[] { "ServerId", "AssessedAt" });

            // SQL Server does not index foreign key columns by itself, so this index speeds both
            // the lookup of an assessment's blockers and the cascade delete.
            migrationBuilder.CreateIndex(
                name: "IX_LicenseFeatureBlockers_AssessmentId",
                table: "LicenseFeatureBlockers",
                column: "AssessmentId");

            // This supports time-range scans of change events across all servers.
            migrationBuilder.CreateIndex(
                name: "IX_ServerChangeEvents_OccurredAt",
                table: "ServerChangeEvents",
                column: "OccurredAt");

            // The index is not declared unique, so the database itself accepts several events with
            // the same ServerId and Fingerprint. It only speeds up lookups on that pair.
            migrationBuilder.CreateIndex(
                name: "IX_ServerChangeEvents_ServerId_Fingerprint",
                table: "ServerChangeEvents",
                columns: new[] { "ServerId", "Fingerprint" });

            // ServerId leads this index, so it serves per-server event timelines. Queries
            // filtering only on OccurredAt use the index above instead.
            migrationBuilder.CreateIndex(
                name: "IX_ServerChangeEvents_ServerId_OccurredAt",
                table: "ServerChangeEvents",
                columns: new[] { "ServerId", "OccurredAt" });

            // This supports fetching a server's baseline rows for one Scope. SettingKey is not
            // part of the index.
            migrationBuilder.CreateIndex(
                name: "IX_ServerConfigBaselines_ServerId_Scope",
                table: "ServerConfigBaselines",
                columns: new[] { "ServerId", "Scope" });
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // ChangeHarvestStates has no foreign keys, so it can be dropped at any point in this
            // sequence.
            migrationBuilder.DropTable(
                name: "ChangeHarvestStates");

            // Blockers must be dropped before LicenseAssessments. Dropping the principal table
            // first fails while this table's foreign key still references it.
            migrationBuilder.DropTable(
                name: "LicenseFeatureBlockers");

            // ServerChangeEvents has no foreign keys, so dropping it also removes its three
            // indexes with it.
            migrationBuilder.DropTable(
                name: "ServerChangeEvents");

            // ServerConfigBaselines has no foreign keys, so dropping it also removes its ServerId
            // and Scope index.
            migrationBuilder.DropTable(
                name: "ServerConfigBaselines");

            // This table is dropped last because LicenseFeatureBlockers, which referenced it, is
            // already gone.
            migrationBuilder.DropTable(
                name: "LicenseAssessments");
        }
    }
}
