using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SqlServerHealthMonitor.Migrations
{
    /// <inheritdoc />
    public partial class phase18 : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops these seven history tables with every row they hold, so collected
            // availability, backup, blocking, deadlock, baseline, storage and temp-space history
            // is lost and cannot be restored by reapplying Up.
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

            // Dropping columns discards their stored values, so existing alert rule thresholds,
            // conditions and baseline settings are gone after rollback, along with each instance's
            // recorded edition.
            migrationBuilder.DropColumn(
                name: "ServerEdition",
                table: "SqlServerInstances");

            migrationBuilder.DropColumn(
                name: "Condition",
                table: "AlertRules");

            migrationBuilder.DropColumn(
                name: "CriticalThreshold",
                table: "AlertRules");

            migrationBuilder.DropColumn(
                name: "DeviationSigma",
                table: "AlertRules");

            migrationBuilder.DropColumn(
                name: "UseBaseline",
                table: "AlertRules");

            migrationBuilder.DropColumn(
                name: "WarningThreshold",
                table: "AlertRules");
        }
    }
}
