using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SqlServerHealthMonitor.Data;

#nullable disable

namespace SqlServerHealthMonitor.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(MonitoringDbContext))]
    [Migration("20260909085503_AddQueryStoreCollection")]
    public partial class AddQueryStoreCollection : Migration
    {
    }
}
