/*
 * Pure static rules that map a detected change to Critical, Notable or Info, plus a lookup from
 * DDL object-type codes to German display names. Nothing here is stateful, so callers can use any
 * method in any order. Most methods decide by matching fixed strings or numbers. A key or value
 * that is null or unrecognised falls to the method's default level rather than throwing.
 */
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Ordnet erfassten Änderungen (Konfiguration, Datenbank-Optionen, Trace-Flags,
/// Schema-Objekte, Datenbank-Lebenszyklus) eine Kritikalitätsstufe zu.
/// </summary>
public static class ChangeSeverityEvaluator
{
    /// <summary>
    /// Bewertet eine Änderung einer Datenbank-Option. Riskante Werte
    /// (AUTO_CLOSE/AUTO_SHRINK/READ_ONLY an, RECOVERY SIMPLE, PAGE_VERIFY nicht
    /// CHECKSUM, Status nicht ONLINE) → Critical; relevante Optionen → Notable;
    /// alle übrigen → Info.
    /// </summary>
    public static ChangeSeverity ForDatabaseOption(string optionKey, string? oldValue, string? newValue)
    {
        // Case labels are lower-case, so the key is matched case-insensitively. A null key
        // switches on null and ends up as Info.
        switch (optionKey?.ToLowerInvariant())
        {
            case "recovery_model_desc":
                return string.Equals(newValue, "SIMPLE", StringComparison.OrdinalIgnoreCase)
                    ? ChangeSeverity.Critical : ChangeSeverity.Notable;
            case "is_auto_shrink_on":
                // Only the exact string "True" counts as switched on; "true", "1" or null yield
                // Notable.
                return newValue == "True" ? ChangeSeverity.Critical : ChangeSeverity.Notable;
            case "is_auto_close_on":
                return newValue == "True" ? ChangeSeverity.Critical : ChangeSeverity.Notable;
            // The test is inverted: any value other than CHECKSUM, including null, is Critical.
            case "page_verify_option_desc":
                return string.Equals(newValue, "CHECKSUM", StringComparison.OrdinalIgnoreCase)
                    ? ChangeSeverity.Notable : ChangeSeverity.Critical;
            // As with page verify, anything not ONLINE, such as OFFLINE or null, is Critical.
            case "state_desc":
                return string.Equals(newValue, "ONLINE", StringComparison.OrdinalIgnoreCase)
                    ? ChangeSeverity.Notable : ChangeSeverity.Critical;
            case "is_read_only":
                return newValue == "True" ? ChangeSeverity.Critical : ChangeSeverity.Notable;
            case "is_cdc_enabled":
            case "is_broker_enabled":
            case "is_auto_create_stats_on":
            case "is_auto_update_stats_on":
            case "is_encrypted":
            case "compatibility_level":
            case "is_read_committed_snapshot_on":
            case "snapshot_isolation_state_desc":
                return ChangeSeverity.Notable;
            default:
                return ChangeSeverity.Info;
        }
    }

    // Serverkonfigurationen, deren Änderung als Notable gilt.
    private static readonly System.Collections.Generic.HashSet<string> NotableConfigurations = new(
        new[]
        {
            "max degree of parallelism",
            "cost threshold for parallelism",
            "max server memory (MB)",
            "min server memory (MB)",
            "optimize for ad hoc workloads",
            "max worker threads",
            "fill factor (%)",
            "backup compression default",
            "remote query timeout (s)",
            "blocked process threshold (s)",
            "recovery interval (min)",
        },
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Grades a server configuration change. A small set of risky target values is Critical, other
    /// names in NotableConfigurations are Notable, and everything else is Info.
    /// </summary>
    public static ChangeSeverity ForConfiguration(string settingName, string? oldValue, string? newValue)
    {
        // Each case label carries a when guard. If its guard fails the switch exits, and the name
        // is checked against the set below, so "max degree of parallelism" set to "4" is Notable
        // rather than Critical.
        switch (settingName?.ToLowerInvariant())
        {
            case "priority boost" when newValue == "1":
            case "max degree of parallelism" when newValue == "1":
            case "lightweight pooling" when newValue == "1":
                return ChangeSeverity.Critical;
            // Critical only when memory moves from a bounded to an unbounded value. For example,
            // old "4096" and new "2147483647" is Critical, while both unbounded falls through to
            // Notable.
            case "max server memory (mb)" when IsUnbounded(newValue) && !IsUnbounded(oldValue):
                return ChangeSeverity.Critical;
        }

        // The set ignores case, so the original casing matches; a null name becomes an empty
        // string and yields Info.
        return NotableConfigurations.Contains(settingName ?? string.Empty)
            ? ChangeSeverity.Notable
            : ChangeSeverity.Info;
    }

    /// <summary>
    /// Null or non-numeric values are treated as bounded because TryParse fails.
    /// </summary>
    private static bool IsUnbounded(string? value) =>
        long.TryParse(value, out var mb) && mb >= int.MaxValue; // 2147483647 = Standardwert (unbegrenzt)

    /// <summary>
    /// For the two listed flags, enabling is Critical and disabling is Notable. Every other flag is
    /// Notable in either direction.
    /// </summary>
    public static ChangeSeverity ForTraceFlag(int traceFlag, bool enabled) => traceFlag switch
    {
        1211 or 1224 => enabled ? ChangeSeverity.Critical : ChangeSeverity.Notable,
        _ => ChangeSeverity.Notable
    };

    /// <summary>
    /// Only "Deleted", in any casing, is Notable; created or altered objects are Info.
    /// </summary>
    public static ChangeSeverity ForSchemaObject(string changeType) =>
        string.Equals(changeType, "Deleted", StringComparison.OrdinalIgnoreCase)
            ? ChangeSeverity.Notable
            : ChangeSeverity.Info;

    /// <summary>
    /// Dropping a database is Critical; any other lifecycle change is Notable.
    /// </summary>
    public static ChangeSeverity ForDatabaseLifecycle(string changeType) =>
        string.Equals(changeType, "Deleted", StringComparison.OrdinalIgnoreCase)
            ? ChangeSeverity.Critical
            : ChangeSeverity.Notable;

    /// <summary>Objekttyp-Code einer DDL-Änderung als lesbarer Name.</summary>
    public static string DescribeObjectType(int objectType) => objectType switch
    {
        8259 => "Check-Constraint",
        8260 => "Default",
        8262 => "Foreign Key",
        8272 => "Stored Procedure",
        8274 => "Rule",
        8275 => "Systemtabelle",
        8276 => "Trigger",
        8277 => "Tabelle",
        8278 => "View",
        8280 => "Erweiterte Prozedur",
        19539 => "SQL-Login",
        19543 => "Windows-Login",
        21076 => "T-SQL-Trigger",
        21313 => "Assembly",
        21321 => "Inline-TVF",
        21571 => "Sequence",
        16964 => "Datenbank",
        16975 => "Objekt",
        17235 => "Schema",
        17491 => "DB-Rolle",
        17747 => "Serverrolle",
        18000 => "Partitionsfunktion",
        18002 => "Partitionsschema",
        18004 => "Tabellenwertfunktion",
        0     => "",
        _     => $"Typ {objectType}"
    };
}
