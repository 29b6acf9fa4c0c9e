/*
 * Creates two tables for harvested error logs. ErrorLogEvents stores each harvested entry, and
 * ErrorLogHarvestStates keeps one progress row per server and source. The tables share ServerId
 * and Source values but have no foreign key, so neither insert order nor drop order is
 * constrained. Down removes both tables and all their rows.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SqlServerHealthMonitor.Migrations
{
    /// <inheritdoc />
    public partial class AddErrorLogHarvest : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Many rows per server are expected, so this table has no unique constraint.
            // ErrorNumber and Severity may be null, Message is capped at 4000 characters, and
            // ContextJson is unbounded and optional.
            migrationBuilder.CreateTable(
                name: "ErrorLogEvents",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Source = table.Column<int>(type: "int", nullable: false),
                    LoggedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    HarvestedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Level = table.Column<int>(type: "int", nullable: false),
                    Category = table.Column<int>(type: "int", nullable: false),
                    ErrorNumber = table.Column<int>(type: "int", nullable: true),
                    Severity = table.Column<int>(type: "int", nullable: true),
                    ProcessInfo = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    Message = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: false),
                    ContextStatus = table.Column<int>(type: "int", nullable: false),
                    ContextJson = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ErrorLogEvents", x => x.Id);
                });

            // LastHarvestAt, LastLoggedAt and LastError are nullable, so a new state row needs
            // only ServerId, Source and IsBaselined.
            migrationBuilder.CreateTable(
                name: "ErrorLogHarvestStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServerId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Source = table.Column<int>(type: "int", nullable: false),
                    LastHarvestAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    LastLoggedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsBaselined = table.Column<bool>(type: "bit", nullable: false),
                    LastError = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ErrorLogHarvestStates", x => x.Id);
                });

            // LoggedAt alone suits time-range queries across all servers. The composite index
            // below cannot serve those queries because ServerId leads it.
            migrationBuilder.CreateIndex(
                name: "IX_ErrorLogEvents_LoggedAt",
                table: "ErrorLogEvents",
                column: "LoggedAt");

            // Because ServerId comes first, this index serves one server's events filtered or
            // ordered by LoggedAt.
            migrationBuilder.CreateIndex(
                name: "IX_ErrorLogEvents_ServerId_LoggedAt",
                table: "ErrorLogEvents",
                columns: new[] { "ServerId", "LoggedAt" });

            // The index is unique on the pair, so each server has at most one state row per Source
            // value, and a second insert for the same pair fails.
            migrationBuilder.CreateIndex(
                name: "IX_ErrorLogHarvestStates_ServerId_Source",
                table: "ErrorLogHarvestStates",
                columns: new[] { "ServerId", "Source" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ErrorLogEvents");

            // Once both tables are dropped, a rerun of Up starts with no harvested events and no
            // recorded progress.
            migrationBuilder.DropTable(
                name: "ErrorLogHarvestStates");
        }
    }
}
