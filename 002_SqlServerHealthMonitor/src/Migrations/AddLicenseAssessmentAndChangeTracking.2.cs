using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SqlServerHealthMonitor.Data;

namespace SqlServerHealthMonitor.Migrations {
    /// <inheritdoc />
    [DbContext(typeof(MonitoringDbContext))]
    [Migration("20260820093033_AddLicenseAssessmentAndChangeTracking")]
    public partial class AddLicenseAssessmentAndChangeTracking : Migration {
    }
}
