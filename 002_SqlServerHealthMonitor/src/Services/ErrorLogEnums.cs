namespace SqlServerHealthMonitor.Services;

/// <summary>
/// The severity of one error log row. Ordered ascending so `&gt;=` comparisons read naturally.
/// </summary>
public enum ErrorLogLevel
{
    Information,
    Warning,
    Error,
    Critical,
}

/// <summary>
/// Which SQL Server log a row was read from.
/// </summary>
public enum ErrorLogSource
{
    /// <summary>
    /// Numbering starts at 1, so zero matches neither log source.
    /// </summary>
    SqlServer = 1,
    SqlAgent = 2,
}

/// <summary>
/// A panel-side event category for an error log row.
/// </summary>
public enum ErrorLogCategory
{
    /// <summary>
    /// General is 0, so an unset category falls back to General.
    /// </summary>
    General = 0,
    Startup,
    Login,
    Backup,
    Integrity,
    Storage,
    Io,
    Memory,
    Scheduler,
    Deadlock,
    AlwaysOn,
    Configuration,
}
