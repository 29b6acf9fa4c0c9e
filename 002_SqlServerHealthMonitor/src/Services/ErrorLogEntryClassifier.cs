using System.Globalization;
using System.Text.RegularExpressions;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>The result of reading one Error Log line — how loud it is and <em>what</em> it is about.</summary>
public sealed class ErrorLogClassification
{
    public ErrorLogLevel Level { get; init; }
    public ErrorLogCategory Category { get; init; }

    /// <summary>
    /// The SQL Server error number named in an <c>Error: 17883, Severity: 20, …</c> line,
    /// or <c>null</c> when the line does not carry one.
    /// </summary>
    public int? ErrorNumber { get; init; }

    /// <summary>The message severity from an error line (10–25), or <c>null</c>.</summary>
    public int? Severity { get; init; }
}

/// <summary>
/// Classifies Error Log lines.
///
/// Two independent questions per line:
/// <list type="number">
///   <item><description><b>How serious is it?</b> — read the severity where SQL Server wrote one, otherwise
///   the message keywords. A corruption (823/824) is critical, a recompile is informational.</description></item>
///   <item><description><b>What is it about?</b> — the error number when there is one, else keywords.
///   <see cref="ErrorLogCategory"/> exists so a operator can hide the categories they have agreed to ignore.</description></item>
/// </list>
/// </summary>
public static class ErrorLogEntryClassifier
{
    // "Error: 823, Severity: 24, State: 2." / "Error: 5704, Severity: 16, State: 2."
    private static readonly Regex ErrorPreamble = new(
        @"Error:\s*(?<number>\d+),\s*Severity:\s*(?<severity>\d+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Fallback for lines that name a severity without the "Error: n," preamble; such lines get no
    /// error number, so only keywords can categorise them.
    /// </summary>
    private static readonly Regex SeverityOnly = new(
        @"Severity:\s*(?<severity>\d+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // "found 0 errors and repaired 0 errors"
    private static readonly Regex CheckDbResult = new(
        @"found\s+(?<errors>\d+)\s+errors?\s+and\s+repaired\s+(?<repaired>\d+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static ErrorLogClassification Classify(string text)
    {
        // A null line is read as empty and ends up Information / General with no number or
        // severity.
        var line = text ?? string.Empty;
        var (errorNumber, severity) = ParsePreamble(line);

        // The Math.Max below needs ErrorLogLevel's numeric values to rise with seriousness.
        // Example: "Error: 3041, Severity: 16" reads Warning from the severity and Error from the
        // number, so Error wins.
        var level = LevelFromSeverity(severity);
        var (textLevel, category) = ClassifyText(line, errorNumber);

        // A message can be loud without naming a severity ('Could not allocate page' has none),
        // and quiet despite a high number. Take the more serious of the two readings.
        return new ErrorLogClassification
        {
            Level = (ErrorLogLevel)Math.Max((int)level, (int)textLevel),
            Category = category,
            ErrorNumber = errorNumber,
            Severity = severity
        };
    }

    /// <summary>
    /// Only the first match counts, and the full preamble is tried before the bare severity.
    /// </summary>
    private static (int? ErrorNumber, int? Severity) ParsePreamble(string line)
    {
        var match = ErrorPreamble.Match(line);
        if (match.Success)
        {
            // A digit run too large for int makes int.Parse throw OverflowException, which
            // propagates out of Classify.
            return (int.Parse(match.Groups["number"].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups["severity"].Value, CultureInfo.InvariantCulture));
        }

        match = SeverityOnly.Match(line);
        return match.Success
            ? (null, int.Parse(match.Groups["severity"].Value, CultureInfo.InvariantCulture))
            : (null, null);
    }

    /// <summary>
    /// SQL Server message severities: 0–10 are informational and reach the error log only when
    /// trace flags ask for them; 11–16 are user/configuration errors; 17–25 indicate a problem
    /// serious enough that the instance may shut down.
    /// </summary>
    private static ErrorLogLevel LevelFromSeverity(int? severity) => severity switch
    {
        null => ErrorLogLevel.Information,
        >= 20 => ErrorLogLevel.Critical,
        >= 17 => ErrorLogLevel.Error,
        >= 11 => ErrorLogLevel.Warning,
        _ => ErrorLogLevel.Information
    };

    /// <summary>
    /// The first matching rule wins, so order matters: error numbers are checked before any
    /// keyword, and a 1205 line that also says "Login failed" stays Deadlock.
    /// </summary>
    private static (ErrorLogLevel Level, ErrorLogCategory Category) ClassifyText(string line, int? errorNumber)
    {
        if (errorNumber is 823 or 824)
        {
            return (ErrorLogLevel.Critical, ErrorLogCategory.Integrity);
        }
        if (errorNumber == 825)
        {
            return (ErrorLogLevel.Warning, ErrorLogCategory.Io);
        }

        if (errorNumber is 17883 or 17884 or 17887 or 17888)
        {
            return (ErrorLogLevel.Critical, ErrorLogCategory.Scheduler);
        }
        if (errorNumber == 18456)
        {
            return (ErrorLogLevel.Warning, ErrorLogCategory.Login);
        }
        if (errorNumber is 1105 or 9002)
        {
            return (ErrorLogLevel.Error, ErrorLogCategory.Storage);
        }
        if (errorNumber == 3041)
        {
            return (ErrorLogLevel.Error, ErrorLogCategory.Backup);
        }
        if (errorNumber == 1205)
        {
            return (ErrorLogLevel.Warning, ErrorLogCategory.Deadlock);
        }

        // Checked before the scheduler keywords, so a non-yielding report that mentions a stack
        // dump is categorised General.
        if (Has(line, "stack dump") || Has(line, "SqlDumpExceptionHandler") || Has(line, "exception 0x"))
        {
            return (ErrorLogLevel.Critical, ErrorLogCategory.General);
        }

        if (Has(line, "non-yielding") || Has(line, "appears to be non-yielding"))
        {
            return (ErrorLogLevel.Critical, ErrorLogCategory.Scheduler);
        }

        // The error count decides the level: "found 0 errors and repaired 0 errors" is
        // Information, "found 3 errors" is Critical. A CHECKDB line without the count is
        // informational.
        if (Has(line, "DBCC CHECKDB"))
        {
            var match = CheckDbResult.Match(line);
            if (match.Success)
            {
                var errors = int.Parse(match.Groups["errors"].Value, CultureInfo.InvariantCulture);
                return errors > 0
                    ? (ErrorLogLevel.Critical, ErrorLogCategory.Integrity)
                    : (ErrorLogLevel.Information, ErrorLogCategory.Integrity);
            }
            return (ErrorLogLevel.Information, ErrorLogCategory.Integrity);
        }

        // Keyword route to Integrity for lines that carry no 823/824 preamble.
        if (Has(line, "consistency-based I/O error") || Has(line, "torn page")
            || Has(line, "incorrect checksum"))
        {
            return (ErrorLogLevel.Critical, ErrorLogCategory.Integrity);
        }

        if (Has(line, "longer than 15 seconds to complete") || Has(line, "I/O requests taking longer"))
        {
            return (ErrorLogLevel.Warning, ErrorLogCategory.Io);
        }

        if (Has(line, "The operating system returned error"))
        {
            return (ErrorLogLevel.Error, ErrorLogCategory.Io);
        }

        if (Has(line, "process memory has been paged out"))
        {
            return (ErrorLogLevel.Warning, ErrorLogCategory.Memory);
        }

        if (Has(line, "There is insufficient system memory") || Has(line, "Failed allocate pages"))
        {
            return (ErrorLogLevel.Critical, ErrorLogCategory.Memory);
        }

        // A restore line counts only when it also says the operation terminated abnormally.
        if (Has(line, "BACKUP failed") || (Has(line, "restore operation") && Has(line, "terminating abnormally")))
        {
            return (ErrorLogLevel.Error, ErrorLogCategory.Backup);
        }

        if (Has(line, "BACKUP DATABASE successfully") || Has(line, "Database backed up")
            || Has(line, "Log was backed up"))
        {
            return (ErrorLogLevel.Information, ErrorLogCategory.Backup);
        }

        // Checked before the success patterns, so a failed login that also matches one of them
        // stays a Warning.
        if (Has(line, "Login failed"))
        {
            return (ErrorLogLevel.Warning, ErrorLogCategory.Login);
        }
        // "Logon" matches anywhere in the line, ignoring case.
        if (Has(line, "Login succeeded") || Has(line, "Logon"))
        {
            return (ErrorLogLevel.Information, ErrorLogCategory.Login);
        }

        // Keyword route to Storage when the log-full message arrives without a 9002 preamble.
        if (Has(line, "transaction log for database") && Has(line, "is full"))
        {
            return (ErrorLogLevel.Error, ErrorLogCategory.Storage);
        }
        if (Has(line, "Could not allocate space for object") || Has(line, "filegroup is full"))
        {
            return (ErrorLogLevel.Error, ErrorLogCategory.Storage);
        }
        if (Has(line, "Autogrow of file"))
        {
            return (ErrorLogLevel.Warning, ErrorLogCategory.Storage);
        }

        // Ahead of the startup patterns, so a "Starting up database" line that mentions an
        // availability group goes to AlwaysOn.
        if (Has(line, "Always On") || Has(line, "availability group") || Has(line, "AlwaysOn"))
        {
            return (ErrorLogLevel.Information, ErrorLogCategory.AlwaysOn);
        }

        if (Has(line, "SQL Server is starting") || Has(line, "SQL Server is now ready")
            || Has(line, "Server process ID") || Has(line, "Recovery is complete")
            || Has(line, "Starting up database") || Has(line, "SQL Server shutdown"))
        {
            return (ErrorLogLevel.Information, ErrorLogCategory.Startup);
        }

        if (Has(line, "Configuration option") || (Has(line, "changed from") && Has(line, "Run the RECONFIGURE")))
        {
            return (ErrorLogLevel.Information, ErrorLogCategory.Configuration);
        }

        // Anything unmatched is informational here; the severity reading in Classify can still
        // raise its level.
        return (ErrorLogLevel.Information, ErrorLogCategory.General);
    }

    /// <summary>
    /// Ordinal, case-insensitive comparison, independent of the current culture.
    /// </summary>
    private static bool Has(string line, string needle) =>
        line.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
