namespace SqlServerHealthMonitor.Pages.Performance;

/// <summary>JSON body of the index health page's script post: the ticked result rows.</summary>
public class GenerateScriptRequest
{
    public string SelectedServerId { get; set; } = string.Empty;
    public long[]? Ids { get; set; }
}

/// <summary>JSON body of the index health page's scan-now post; ScanType names an IndexScanType.</summary>
public class ScanNowRequest
{
    public string SelectedServerId { get; set; } = string.Empty;
    public string ScanType { get; set; } = string.Empty;
}

/// <summary>JSON body of the index health page's maintenance post: one index and REBUILD, REORGANIZE or UPDATE STATISTICS.</summary>
public class MaintenanceRequest
{
    public string SelectedServerId { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
    public string SchemaName { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string IndexName { get; set; } = string.Empty;
    public string MaintenanceType { get; set; } = string.Empty;
}
