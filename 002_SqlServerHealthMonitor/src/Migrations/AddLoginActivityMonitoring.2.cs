using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SqlServerHealthMonitor.Data;

#nullable disable

namespace SqlServerHealthMonitor.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(MonitoringDbContext))]
    [Migration("20260903060030_AddLoginActivityMonitoring")]
    public partial class AddLoginActivityMonitoring : Migration
    {
    }
}
