namespace SqlServerHealthMonitor.Resources;

/// <summary>
/// Marker type for <c>IStringLocalizer&lt;SharedResource&gt;</c>: its full name selects the shared
/// strings in SharedResource.resx (German, neutral) and SharedResource.en.resx (English).
/// </summary>
public class SharedResource
{
}
