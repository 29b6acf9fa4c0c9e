/*
 * Reads a monitored instance's error logs over a fresh connection per call, with no state shared
 * between calls beyond the logger. GetLogFilesAsync lists the log files, sorted so archive 0 comes
 * first. ReadAsync first rules out Azure SQL Database by engine edition, then runs xp_readerrorlog
 * with the query's archive, source, search texts, time bounds and order. ReadEntry turns each row
 * into a classified entry, and ReadAsync then applies the level filter, the per-level counts and
 * the row cap. Permission errors come back as an unavailable result; any other failure propagates
 * to the caller.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Reads a monitored instance's SQL Server or SQL Agent error log live: the files through
/// xp_enumerrorlogs, the lines through xp_readerrorlog, each line classified by
/// <see cref="ErrorLogEntryClassifier"/>.
/// </summary>
public class ErrorLogService : IErrorLogService
{
    private const int QueryTimeoutSeconds = 60;

    /// <summary>Azure SQL Database (SERVERPROPERTY('EngineEdition') = 5) has no instance error log.</summary>
    private const int AzureSqlDatabase = 5;

    private const string AzureReason =
        "Azure SQL Database has no instance-level error log.";

    private const string PermissionReason =
        "The monitoring login may not read the error log: it needs VIEW SERVER STATE " +
        "(VIEW ANY ERROR LOG from SQL Server 2022), and securityadmin for the list of log files.";

    private readonly ILogger<ErrorLogService> _logger;

    public ErrorLogService(ILogger<ErrorLogService> logger)
    {
        _logger = logger;
    }

    public async Task<List<ErrorLogFileInfo>> GetLogFilesAsync(string connectionString, ErrorLogSource source,
        CancellationToken ct = default)
    {
        // If the listing throws a SqlException, the list stays empty, so the caller gets no files
        // instead of an exception.
        var files = new List<ErrorLogFileInfo>();
        try
        {
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync(ct);
            await using var command = new SqlCommand("EXEC master.dbo.xp_enumerrorlogs @logType;", connection)
            { CommandTimeout = QueryTimeoutSeconds };
            // The enum's integer value goes straight to the procedure, so the ErrorLogSource
            // values must equal its log type numbers.
            command.Parameters.Add("@logType", SqlDbType.Int).Value = (int)source;

            // Columns: Archive #, Date, Log File Size (Byte).
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                files.Add(new ErrorLogFileInfo
                {
                    ArchiveNumber = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
                    LastWriteAt = reader.IsDBNull(1) ? null : reader.GetDateTime(1),
                    SizeBytes = reader.IsDBNull(2) ? 0 : Convert.ToInt64(reader.GetValue(2), CultureInfo.InvariantCulture),
                });
            }
        }
        catch (SqlException ex)
        {
            // The list only offers the archives to pick; without it the current log is still read.
            _logger.LogWarning(ex, "Could not list the {Source} error log files", source);
        }
        // Ascending archive number puts the current log (0) first.
        return files.OrderBy(f => f.ArchiveNumber).ToList();
    }

    public async Task<ErrorLogReadResult> ReadAsync(string connectionString, ErrorLogQuery query,
        CancellationToken ct = default)
    {
        var result = new ErrorLogReadResult();
        try
        {
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync(ct);

            // The edition is checked before the log read, with its own short 10-second timeout.
            await using (var edition = new SqlCommand(
                "SELECT CAST(SERVERPROPERTY('EngineEdition') AS int) AS EngineEdition;", connection)
            { CommandTimeout = 10 })
            {
                // A result that is not an int, such as DBNull, skips this check and the read goes
                // ahead.
                if (await edition.ExecuteScalarAsync(ct) is int engineEdition && engineEdition == AzureSqlDatabase)
                {
                    result.IsUnavailable = true;
                    result.UnavailableReason = AzureReason;
                    return result;
                }
            }

            await using var command = new SqlCommand(
                "EXEC master.dbo.xp_readerrorlog @archive, @logType, @search1, @search2, @start, @end, @order;",
                connection)
            { CommandTimeout = QueryTimeoutSeconds };
            command.Parameters.Add("@archive", SqlDbType.Int).Value = query.ArchiveNumber;
            command.Parameters.Add("@logType", SqlDbType.Int).Value = (int)query.Source;
            // xp_readerrorlog takes its search texts as nvarchar only.
            command.Parameters.Add("@search1", SqlDbType.NVarChar, 255).Value = NullIfEmpty(query.Search);
            command.Parameters.Add("@search2", SqlDbType.NVarChar, 255).Value = NullIfEmpty(query.SecondarySearch);
            // A null bound is sent as DBNull, which leaves that side of the time range open.
            command.Parameters.Add("@start", SqlDbType.DateTime).Value = (object?)query.From ?? DBNull.Value;
            command.Parameters.Add("@end", SqlDbType.DateTime).Value = (object?)query.To ?? DBNull.Value;
            command.Parameters.Add("@order", SqlDbType.NVarChar, 4).Value = query.NewestFirst ? "desc" : "asc";

            var matched = 0;
            // Columns: LogDate, ProcessInfo (the Agent log has ErrorLevel there), Text.
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var entry = ReadEntry(reader, query.Source);
                // The level filter runs here after classification, not on the server, so skipped
                // lines count neither in matched nor in CountsByLevel.
                if (query.MinLevel is { } minLevel && entry.Level < minLevel)
                    continue;

                matched++;
                // Counting continues past the cap while Entries stops growing. For example, with
                // MaxRows 2000 and 2500 matching lines, Entries holds 2000, the counts add up to
                // 2500, and Truncated is set.
                result.CountsByLevel[entry.Level] = result.CountsByLevel.GetValueOrDefault(entry.Level) + 1;
                if (result.Entries.Count < query.MaxRows)
                    result.Entries.Add(entry);
            }
            // With MaxRows 0, Entries stays empty and any match at all sets Truncated.
            result.Truncated = matched > query.MaxRows;
        }
        catch (SqlException ex) when (IsPermissionError(ex))
        {
            _logger.LogWarning(ex, "No permission to read the {Source} error log", query.Source);
            result.IsUnavailable = true;
            result.UnavailableReason = PermissionReason;
        }
        // Only the permission error numbers are caught; every other SqlException and exception
        // reaches the caller.
        return result;
    }

    private static ErrorLogEntry ReadEntry(SqlDataReader reader, ErrorLogSource source)
    {
        // Column 2 is Text and column 1 is ProcessInfo; a NULL in either becomes an empty string.
        var text = reader.IsDBNull(2) ? string.Empty : Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture) ?? string.Empty;
        var process = reader.IsDBNull(1) ? string.Empty : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? string.Empty;
        var classification = ErrorLogEntryClassifier.Classify(text);
        var level = classification.Level;

        // The Agent log rates its own lines: 1 = error, 2 = warning, 3 = information.
        if (source == ErrorLogSource.SqlAgent && int.TryParse(process, out var agentLevel))
        {
            var rated = agentLevel switch
            {
                1 => ErrorLogLevel.Error,
                2 => ErrorLogLevel.Warning,
                _ => ErrorLogLevel.Information,
            };
            // The more severe of the classifier's level and the Agent's rating wins. For example,
            // an Information line rated 1 becomes Error, while an Error line rated 3 stays Error,
            // so the rating can raise the level but never lower it.
            level = (ErrorLogLevel)Math.Max((int)level, (int)rated);
        }

        return new ErrorLogEntry
        {
            LogDate = reader.IsDBNull(0) ? null : reader.GetDateTime(0),
            ProcessInfo = process,
            Text = text,
            Level = level,
            Category = classification.Category,
            ErrorNumber = classification.ErrorNumber,
            Severity = classification.Severity,
        };
    }

    /// <summary>Permission denied on the procedure or its server permission.</summary>
    private static bool IsPermissionError(SqlException ex) =>
        ex.Number is 229 or 230 or 297 or 300 or 15247;

    /// <summary>
    /// A blank or whitespace-only search text is sent as DBNull, so that search filter is not
    /// applied.
    /// </summary>
    private static object NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;
}
