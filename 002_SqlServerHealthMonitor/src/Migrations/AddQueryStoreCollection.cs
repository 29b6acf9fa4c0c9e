using Microsoft.EntityFrameworkCore.Migrations;

namespace SqlServerHealthMonitor.Migrations
{
    public partial class AddQueryStoreCollection : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // A null schema targets the default schema; the collection runs table is dropped last,
            // after the skips and regressions tables.
            migrationBuilder.DropTable("QueryStoreRegressions", null);
            migrationBuilder.DropTable("QueryStoreSkips", null);
            migrationBuilder.DropTable("QueryStoreCollectionRuns", null);
        }
    }
}
