/*
 * Checks the storage, tempdb and backups pages, the infrastructure snapshot collector and the
 * health matrix ratings. All of these read from the one StandIn shared by the StandInApp fixture,
 * whose data does not change between tests. Each test adds its own server rows with AddServerAsync
 * and then reads pages as HTML, handlers as JSON, or the store through WithStoreAsync. The pages
 * render numbers in German form, with a dot grouping thousands and a comma before decimals. The
 * last tests call the static rating helpers directly, pinning the thresholds the pages and the
 * matrix use.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>
/// Storage, tempdb and backups pages and the infrastructure snapshot collector, through the app
/// as it runs, reading the SQL Server stand-in (its data/ files) started in this process.
/// </summary>
public class InfrastructureTests : IClassFixture<StandInApp>
{
    private readonly StandInApp _app;

    public InfrastructureTests(StandInApp app) => _app = app;

    /// <summary>
    /// The status defaults to Online; the unreachable and matrix servers are added as Offline.
    /// </summary>
    private Task<string> AddServerAsync(string name, string connectionString, ServerStatus status = ServerStatus.Online) => _app.WithStoreAsync(async db =>
    {
        var server = new SqlServerInstance { Name = name, ConnectionString = connectionString, Status = status };
        db.SqlServerInstances.Add(server);
        await db.SaveChangesAsync();
        return server.Id;
    });

    [Fact]
    public async Task Storage_page_shows_the_files_and_vlf_counts_of_the_server_the_detail_page_links()
    {
        // First by name, so the page picks it when no server is given; it does not answer.
        await AddServerAsync("0 storage unreachable", "Server=127.0.0.1,1;User ID=x;Password=y;Encrypt=False;Connect Timeout=2", ServerStatus.Offline);
        var id = await AddServerAsync("storage", _app.StandIn.ConnectionString);
        var client = await _app.AdminClientAsync();

        // With no server given, the page picks the unreachable server and shows its German error
        // text in place of the tables.
        Assert.Contains("Fehler: ", await client.GetStringAsync("/storage"));

        var html = await client.GetStringAsync($"/storage?SelectedServerId={id}");
        Assert.DoesNotContain("Fehler: ", html);
        // SalesDb_log: 1048576 pages (8192 MB), 220200 used (1720 MB).
        Assert.Matches(@"<td>SalesDb_log</td>\s*<td><span class=""badge bg-warning text-dark"">LOG</span></td>\s*<td>8\.192</td>\s*<td>1\.720</td>", html);
        Assert.Contains(@"L:\SQLLogs\SalesDb_log.ldf", html);
        // 1240 VLFs gets the danger row and 310 the warning row, in line with the 200 and 1000
        // limits of VlfStatus.
        Assert.Matches(@"<tr class=""table-danger"">\s*<td>SalesDb</td>\s*<td>1240</td>", html);
        Assert.Matches(@"<tr class=""table-warning"">\s*<td>InventoryDb</td>\s*<td>310</td>", html);
    }

    [Fact]
    public async Task TempDb_page_shows_space_files_recommendation_and_top_consumers()
    {
        var id = await AddServerAsync("tempdb", _app.StandIn.ConnectionString);
        var client = await _app.AdminClientAsync();

        var html = await client.GetStringAsync($"/tempdb?SelectedServerId={id}");

        // Two data files of 512 MB with 9216 + 8448 pages allocated; 8 CPUs recommend 8 files.
        Assert.Contains("<h5>1.024 MB</h5>", html);
        // 9216 + 8448 = 17664 pages of 8 KB comes to 141312 KB, which is 138 MB used.
        Assert.Contains("<h5>138 MB</h5>", html);
        // Two files against the eight recommended is a Warning, as FileCountStatus(2, 8) shows
        // below.
        Assert.Matches(@"bg-warning"">\s*<div class=""card-body text-center"">\s*<h5>2 / 8</h5>", html);
        // tempdev's 9216 pages of 8 KB come to 72 MB used out of its 512 MB.
        Assert.Matches(@"<td>tempdev</td>\s*<td><span class=""badge bg-info"">DATA</span></td>\s*<td>512</td>\s*<td>72</td>", html);
        // In the top consumers table, session 66's usage is shown in red, with a German decimal
        // comma.
        Assert.Matches(@"<td><span class=""badge bg-primary"">66</span></td>\s*<td>RPTSRV01</td>[\s\S]*?<td class=""text-danger fw-bold"">254,0</td>", html);
        Assert.Contains("id=\"consumerQuery-66\"", html);
    }

    [Fact]
    public async Task Backups_page_reports_the_stored_check_the_msdb_history_and_a_csv()
    {
        var id = await AddServerAsync("backups", _app.StandIn.ConnectionString);
        // RefreshAsync runs the backup check and stores its result first, because the Status
        // handler reads the stored check and not the live server.
        using (var scope = _app.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IBackupMonitoringService>().RefreshAsync(id, _app.StandIn.ConnectionString);
        var client = await _app.AdminClientAsync();

        var status = JsonDocument.Parse(await client.GetStringAsync($"/backups?handler=Status&selectedServerId={id}")).RootElement;
        Assert.True(status.GetProperty("available").GetBoolean());
        var dbs = status.GetProperty("databases").EnumerateArray().ToDictionary(d => d.GetProperty("databaseName").GetString()!);
        Assert.Equal("critical", dbs["InventoryDb"].GetProperty("status").GetString());
        // InventoryDb is in full recovery with no log backup for 27 h, which makes it critical.
        Assert.StartsWith("No log backup in 27 h", dbs["InventoryDb"].GetProperty("reason").GetString());
        Assert.Equal("critical", dbs["ReportingDb"].GetProperty("status").GetString());
        // SalesDb: full 52 h ago, differential 20 h, log 12 min: the log is the recovery point.
        Assert.Equal("ok", dbs["SalesDb"].GetProperty("status").GetString());
        Assert.Equal(12, dbs["SalesDb"].GetProperty("recoveryPointAgeMinutes").GetDouble(), 0);
        Assert.True(await _app.WithStoreAsync(db => db.ActiveAlerts.AnyAsync(a => a.ServerId == id && a.AlertRule.MetricType == MetricType.BackupRpo)));

        var history = JsonDocument.Parse(await client.GetStringAsync($"/backups?handler=History&selectedServerId={id}&databaseName=SalesDb&take=2")).RootElement;
        var entries = history.GetProperty("entries").EnumerateArray().ToList();
        Assert.Equal(2, entries.Count);
        Assert.Equal(("Log", 414.3), (entries[0].GetProperty("type").GetString(), entries[0].GetProperty("sizeMB").GetDouble()));
        Assert.Equal("Log", entries[1].GetProperty("type").GetString());

        // The form is posted by hand, with the antiforgery token read from the /backups page.
        var csv = await client.PostAsync("/backups?handler=ExportCsv", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["SelectedServerId"] = id,
            ["__RequestVerificationToken"] = await AppFactory.TokenAsync(client, "/backups"),
        }));
        Assert.Equal("text/csv", csv.Content.Headers.ContentType?.MediaType);
        // Splitting on '\n' with StartsWith checks leaves any '\r' at a line end out of the match.
        var lines = (await csv.Content.ReadAsStringAsync()).Split('\n');
        Assert.StartsWith("Database,Recovery model,State,Status,Reason", lines[0]);
        // Text fields are quoted and the status column is not.
        Assert.Contains(lines, l => l.StartsWith("\"InventoryDb\",\"FULL\",\"ONLINE\",Critical,\"No log backup in 27 h"));
    }

    [Fact]
    public async Task One_snapshot_pass_writes_storage_and_tempdb_history_that_the_health_matrix_rates()
    {
        // A neighbour visited first: each server gets its own backup alert rule in the same pass.
        await AddServerAsync("snapshot neighbour", _app.StandIn.ConnectionString);
        var id = await AddServerAsync("snapshot", _app.StandIn.ConnectionString);
        // Gets the one registered InfrastructureSnapshotService and runs a single pass of it
        // directly.
        var collector = _app.Services.GetServices<IHostedService>().OfType<InfrastructureSnapshotService>().Single();

        await collector.RunSnapshotTickAsync(CancellationToken.None);

        // The edition read from the serverproperty table is stored on the server row.
        Assert.Equal(3, await _app.WithStoreAsync(db => db.SqlServerInstances.Where(s => s.Id == id).Select(s => s.ServerEdition).SingleAsync()));
        // Only this pass: the collector's own loop may have taken a sample of its own meanwhile.
        var files = await _app.WithStoreAsync(db => db.StorageHistories.Where(h => h.ServerId == id).ToListAsync());
        files = files.Where(f => f.Timestamp == files.Min(x => x.Timestamp)).ToList();
        Assert.Equal(15, files.Count);
        var salesData = files.Single(f => f.FileName == "SalesDb");
        // Free space is (51200 - 31744) / 51200 = 19456 / 51200 = 38 %. Disk free is the D:\
        // volume's own percentage, which the file carries.
        Assert.Equal((51200L, 31744L, 38.0, 22.4, @"D:\"), (salesData.SizeMB, salesData.UsedMB, Math.Round(salesData.FreeSpacePercent, 1), salesData.DiskFreePercent, salesData.VolumeMountPoint));
        var tempdb = await _app.WithStoreAsync(db => db.TempDbUsageHistories.Where(h => h.ServerId == id).OrderBy(h => h.Timestamp).FirstAsync());
        Assert.Equal((1024L, 138L, 2, "66,58,63,71,74"), (tempdb.TotalSizeMB, tempdb.UsedMB, tempdb.FileCount, tempdb.TopConsumerSpids));
        Assert.Equal(7, await _app.WithStoreAsync(db => db.DatabaseBackupStatuses.CountAsync(s => s.ServerId == id)));
        // The pass stores no OS metric snapshot for this server.
        Assert.False(await _app.WithStoreAsync(db => db.OsMetricSnapshots.AnyAsync(s => s.ServerId == id)));
        Assert.True(await _app.WithStoreAsync(db => db.ActiveAlerts.AnyAsync(a => a.ServerId == id && a.AlertRule.MetricType == MetricType.BackupRpo)));

        var row = await MatrixRowAsync(id);
        // 22.4 % free is below 25 but not below 10, so storage is a warning, and the worst entry
        // names the volume. Tempdb at 138 / 1024 MB is 13.48 % used, which is ok.
        Assert.Equal(("warn", @"D:\", 22.4), (row.GetProperty("storageSeverity").GetString(), row.GetProperty("storageWorstDb").GetString(), row.GetProperty("storageWorstFreePercent").GetDouble()));
        Assert.Equal("ok", row.GetProperty("tempDbSeverity").GetString());
        Assert.Equal(13.48, row.GetProperty("tempDbUsedPercent").GetDouble(), 2);
        Assert.Contains(row.GetProperty("healthReasons").EnumerateArray(), r => r.GetProperty("text").GetString() == @"Volume D:\: 22% free");
    }

    private async Task<JsonElement> MatrixRowAsync(string id)
    {
        // The whole matrix is fetched, and only the row for the given server id is returned;
        // Single fails if there is none or more than one.
        var matrix = JsonDocument.Parse(await _app.Client().GetStringAsync("/Dashboard?handler=HealthMatrix")).RootElement;
        return matrix.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("serverId").GetString() == id);
    }

    [Fact]
    public async Task Health_matrix_rates_disk_free_below_10_and_25_percent_and_tempdb_above_75_and_90_percent()
    {
        // Against 1000 MB of tempdb, used amounts of 901, 900 and 750 are 90.1 %, 90 % and 75 %.
        // Together with disk free of 9.9, 10 and 25 this pins strict limits: only a value past the
        // limit moves the rating, and no disk data gives na.
        var cases = new (double? DiskFree, long TempUsedMB, string Storage, string TempDb)[]
        {
            (9.9, 901, "crit", "crit"),
            (10, 900, "warn", "warn"),
            (25, 750, "ok", "ok"),
            (null, 0, "na", "ok"),
        };
        foreach (var (diskFree, tempUsed, storage, tempDb) in cases)
        {
            // Each case gets its own offline server whose name carries the values, so the matrix
            // rates only the history seeded here.
            var id = await AddServerAsync($"matrix {diskFree} {tempUsed}", "Server=matrix", ServerStatus.Offline);
            await _app.WithStoreAsync(db =>
            {
                db.StorageHistories.Add(new StorageHistory { ServerId = id, Timestamp = DateTime.UtcNow, DatabaseName = "db", FileName = "f", FileType = "ROWS", PhysicalName = "p", DiskFreePercent = diskFree, VolumeMountPoint = "E:\\" });
                db.TempDbUsageHistories.Add(new TempDbUsageHistory { ServerId = id, Timestamp = DateTime.UtcNow, TotalSizeMB = 1000, UsedMB = tempUsed });
                return db.SaveChangesAsync();
            });

            var row = await MatrixRowAsync(id);
            Assert.Equal((storage, tempDb), (row.GetProperty("storageSeverity").GetString(), row.GetProperty("tempDbSeverity").GetString()));
        }
    }

    [Fact]
    public void Vlf_count_rates_from_200_as_warning_and_from_1000_as_critical()
    {
        // 199 VLFs is OK, and 200 and 1000 are the first counts to rate Warning and Critical.
        Assert.Equal(("OK", "Warning", "Critical"),
            (StorageMonitoringService.VlfStatus(199), StorageMonitoringService.VlfStatus(200), StorageMonitoringService.VlfStatus(1000)));
    }

    [Fact]
    public void Free_space_is_the_unused_share_and_zero_for_a_file_of_no_size()
    {
        // Free is (size - used) / size as a percentage: 1000 with 750 used gives 25. Used above
        // size gives 0 rather than a negative share, and a size of 0 gives 0 rather than a
        // division by zero.
        Assert.Equal(25, StorageMonitoringService.FreePercent(1000, 750));
        Assert.Equal(0, StorageMonitoringService.FreePercent(1000, 1200));
        Assert.Equal(0, StorageMonitoringService.FreePercent(0, 0));
    }

    [Fact]
    public void TempDb_wants_a_data_file_per_cpu_up_to_8_and_rates_latch_waits()
    {
        // The recommended count follows the CPU count up to a cap of 8, so 4 gives 4 and 16 gives
        // 8.
        Assert.Equal((4, 8), (TempDbMonitoringService.RecommendedFileCount(4), TempDbMonitoringService.RecommendedFileCount(16)));
        Assert.Equal(("Warning", "OK"), (TempDbMonitoringService.FileCountStatus(2, 8), TempDbMonitoringService.FileCountStatus(8, 8)));
        // No latch waits is OK, one is already a Warning, and 10 is Critical.
        Assert.Equal(("OK", "Warning", "Critical"),
            (TempDbMonitoringService.ContentionStatus(0), TempDbMonitoringService.ContentionStatus(1), TempDbMonitoringService.ContentionStatus(10)));
    }

    /// <summary>Ages are hours before now (log in minutes); null = no such backup.</summary>
    [Theory]
    [InlineData("FULL", false, 100, 1.0, null, 10.0, BackupStatusLevel.NotApplicable)]
    [InlineData("SIMPLE", true, 2, null, null, null, BackupStatusLevel.Ok)]
    [InlineData("SIMPLE", true, 100, null, null, null, BackupStatusLevel.Critical)]
    [InlineData("FULL", true, 100, 1.0, null, null, BackupStatusLevel.Critical)]
    [InlineData("FULL", true, 100, 1.0, null, 91.0, BackupStatusLevel.Critical)]
    [InlineData("SIMPLE", true, 1000, 169.0, 1.0, null, BackupStatusLevel.Critical)]
    [InlineData("SIMPLE", true, 1000, 30.0, null, null, BackupStatusLevel.Warning)]
    [InlineData("BULK_LOGGED", true, 1000, 30.0, 10.0, 15.0, BackupStatusLevel.Ok)]
    public void Backup_levels_follow_the_full_differential_and_log_limits(
        string recoveryModel, bool online, double createdHoursAgo, double? fullHoursAgo, double? diffHoursAgo, double? logMinutesAgo, BackupStatusLevel expected)
    {
        // A fixed now makes every age exact and the verdicts repeatable.
        var now = new DateTime(2026, 5, 1, 12, 0, 0);
        // Ago turns hours before now into a time and keeps a missing backup as null. The log age
        // is given in minutes and divided by 60 before it is passed in.
        DateTime? Ago(double? hours) => hours is { } h ? now.AddHours(-h) : null;

        // Going by the rows: an offline database is NotApplicable, and a database created 2 h ago
        // with no backups is Ok. Full recovery with a recent full backup but no log backup, or one
        // 91 minutes old, is Critical. A 169 h old full backup is Critical even with a 1 h
        // differential, while a 30 h old full backup alone is a Warning.
        var verdict = BackupRpoEvaluator.Evaluate(recoveryModel, online, Ago(createdHoursAgo), Ago(fullHoursAgo), Ago(diffHoursAgo),
            Ago(logMinutesAgo / 60), now, new BackupMonitoringSettings().ToThresholds());

        Assert.Equal(expected, verdict.Level);
    }
}
