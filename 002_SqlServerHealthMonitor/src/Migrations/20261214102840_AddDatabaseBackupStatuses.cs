/*
 * Creates the DatabaseBackupStatuses table, which holds one backup-status row per database on each
 * server, and drops it on rollback. Up builds the table before its unique index, because the index
 * needs the table to exist. Down drops only the table, which takes the index with it.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SqlServerHealthMonitor.Migrations
{
    /// <inheritdoc />
    public partial class AddDatabaseBackupStatuses : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every text column is NOT NULL, while the backup timestamps and
            // RecoveryPointAgeMinutes may be null. Id is an identity that starts at 1 and steps by
            // 1, so inserts must not supply it.
            migrationBuilder.CreateTable(
                name: "DatabaseBackupStatuses",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    DatabaseName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    RecoveryModel = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: false),
                    State = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    LastFull = table.Column<DateTime>(type: "datetime2", nullable: true),
                    LastFullChainBase = table.Column<DateTime>(type: "datetime2", nullable: true),
                    LastDiff = table.Column<DateTime>(type: "datetime2", nullable: true),
                    LastLog = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Level = table.Column<int>(type: "int", nullable: false),
                    Reason = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                    RecoveryPointAgeMinutes = table.Column<double>(type: "float", nullable: true),
                    CheckedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DatabaseBackupStatuses", x => x.Id);
                });

            // The index is unique on the pair, so a second row for the same ServerId and
            // DatabaseName fails on insert and writers must update the existing row. The same
            // database name on two servers is still allowed.
            migrationBuilder.CreateIndex(
                name: "IX_DatabaseBackupStatuses_ServerId_DatabaseName",
                table: "DatabaseBackupStatuses",
                columns: new[] { "ServerId", "DatabaseName" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every stored status.
            migrationBuilder.DropTable(
                name: "DatabaseBackupStatuses");
        }
    }
}
