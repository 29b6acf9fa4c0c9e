#nullable disable

namespace SqlServerHealthMonitor.Migrations
{
    /// <inheritdoc />
    public partial class AddLicenseAssessmentAndChangeTracking : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Rolls back this migration; every row in these tables is lost.
            migrationBuilder.DropTable(
                name: "ChangeHarvestStates");

            migrationBuilder.DropTable(
                name: "LicenseFeatureBlockers");

            migrationBuilder.DropTable(
                name: "ServerChangeEvents");

            migrationBuilder.DropTable(
                name: "ServerConfigBaselines");

            // LicenseAssessments is dropped last so that tables which may hold foreign keys to it,
            // such as LicenseFeatureBlockers, are already gone; reordering could make the drop
            // fail.
            migrationBuilder.DropTable(
                name: "LicenseAssessments");
        }
    }
}
