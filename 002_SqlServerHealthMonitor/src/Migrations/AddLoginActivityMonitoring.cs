using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SqlServerHealthMonitor.Migrations
{
    public partial class AddLoginActivityMonitoring : Migration
    {
        /// <summary>
        /// Rolling back drops all three login-monitoring tables, so any stored baselines, snapshots
        /// and anomalies are lost, not restored.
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
