/*
 * Applies the schema change that the target model describes: Up creates the AuditLog table with
 * its bigint identity key and three non-unique indexes, and Down removes the table again. EF Core
 * runs Up when migrating forward past this migration and Down when reverting below it.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SqlServerHealthMonitor.Migrations
{
    /// <inheritdoc />
    public partial class AddAuditLog : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Column types, lengths and nullability mirror AuditLogEntry in the target model. The
            // identity annotation "1, 1" starts Id at 1 and increments it by 1.
            migrationBuilder.CreateTable(
                name: "AuditLog",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Timestamp = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UserName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    Action = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Target = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    Details = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                    IpAddress = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    Success = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // With no other clustered index on the table, SQL Server makes PK_AuditLog
                    // clustered, so rows are ordered by Id.
                    table.PrimaryKey("PK_AuditLog", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_AuditLog_Action",
                table: "AuditLog",
                column: "Action");

            migrationBuilder.CreateIndex(
                name: "IX_AuditLog_Timestamp",
                table: "AuditLog",
                column: "Timestamp");

            // Column order matters here: UserName leads, so the index serves time ranges for one
            // user.
            migrationBuilder.CreateIndex(
                name: "IX_AuditLog_UserName_Timestamp",
                table: "AuditLog",
                columns: new[] { "UserName", "Timestamp" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its indexes and every stored audit row, so reverting
            // this migration loses the log's data.
            migrationBuilder.DropTable(
                name: "AuditLog");
        }
    }
}
