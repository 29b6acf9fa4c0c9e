using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SqlServerHealthMonitor.Data;

#nullable disable

namespace SqlServerHealthMonitor.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(MonitoringDbContext))]
    [Migration("20260506055842_phase18")]
    public partial class phase18 : Migration
    {
    }
}
