using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SqlServerHealthMonitor.Data;

#nullable disable

namespace SqlServerHealthMonitor.Migrations
{
    [DbContext(typeof(MonitoringDbContext))]
    [Migration("20261214111443_AddErrorLogHarvest")]
    partial class AddErrorLogHarvest
    {
        // The full model stands in MonitoringDbContextModelSnapshot. The version alone keeps SQL Server
        // from reading the migration as pre-2.0 and adding IS NOT NULL filters to its unique indexes.
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
            => modelBuilder.HasAnnotation("ProductVersion", "10.0.15");
    }
}
