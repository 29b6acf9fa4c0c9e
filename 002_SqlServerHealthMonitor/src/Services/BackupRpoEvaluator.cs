namespace SqlServerHealthMonitor.Services;

/// <summary>
/// The thresholds a backup is judged against.
/// </summary>
public class BackupRpoThresholds
{
    /// <summary>A newest full backup older than this is Critical. 168 h = 7 days.</summary>
    public int FullMaxAgeHours { get; set; } = 168;

    /// <summary>A newest full or differential backup older than this is a Warning; 0 or less disables the check.</summary>
    public int DiffMaxAgeHours { get; set; } = 24;

    /// <summary>A FULL/BULK_LOGGED database's transaction log must have a backup at least this recent.</summary>
    public int LogMaxAgeMinutes { get; set; } = 90;

    /// <summary>A database created this recently without a full backup yet is not "Critical".</summary>
    public int NewDatabaseGraceHours { get; set; } = 24;

    /// <summary>How far back backupset is searched.</summary>
    public int LookbackDays { get; set; } = 90;
}

/// <summary>A single database's backup verdict.</summary>
public sealed class BackupRpoVerdict
{
    public BackupStatusLevel Level { get; init; }
    public string Reason { get; init; } = string.Empty;

    /// <summary>Age of the newest restorable backup; null when there is none at all.</summary>
    public double? RecoveryPointAgeMinutes { get; init; }
}

/// <summary>
/// Pure decision logic for per-database backup status — no database, no I/O, so it can be
/// unit tested directly with fabricated timestamps.
/// </summary>
public static class BackupRpoEvaluator
{
    /// <summary>
    /// Evaluates one database. The timestamps only reflect what this instance's msdb records:
    /// a backup recorded elsewhere looks identical to no backup at all.
    /// </summary>
    public static BackupRpoVerdict Evaluate(
        string? recoveryModel,
        bool isOnline,
        DateTime? createdAt,
        DateTime? lastFull,
        DateTime? lastDiff,
        DateTime? lastLog,
        DateTime now,
        BackupRpoThresholds thresholds)
    {
        if (!isOnline)
        {
            return new BackupRpoVerdict
            {
                Level = BackupStatusLevel.NotApplicable,
                Reason = "Database is not online"
            };
        }

        var isSimple = string.Equals(recoveryModel, "SIMPLE", StringComparison.OrdinalIgnoreCase);
        // With no creation date a database never counts as new, so a missing full backup is
        // Critical straight away.
        var brandNew = createdAt.HasValue
                       && (now - createdAt.Value).TotalHours < thresholds.NewDatabaseGraceHours;

        // A full older than the lookback window is null here too, so "no full backup" also covers
        // a full that is merely too old to be searched.
        if (lastFull is null)
        {
            return brandNew
                ? new BackupRpoVerdict { Level = BackupStatusLevel.Ok, Reason = "Created recently, first backup not due yet" }
                : new BackupRpoVerdict
                {
                    Level = BackupStatusLevel.Critical,
                    Reason = $"No full backup in the last {thresholds.LookbackDays} days"
                };
        }

        // FULL / BULK_LOGGED with a log that has never been backed up: the log grows until the disk
        // is full, since only a log backup lets it be reused.
        if (!isSimple && lastLog is null)
        {
            return new BackupRpoVerdict
            {
                Level = BackupStatusLevel.Critical,
                Reason = $"{recoveryModel} recovery with no log backup — the transaction log will grow until the disk is full",
                RecoveryPointAgeMinutes = (now - lastFull.Value).TotalMinutes
            };
        }

        // Log-chain check for FULL / BULK_LOGGED: every transaction since the last log backup is
        // at risk. A missed log job thus becomes a Critical alert immediately instead of being
        // masked by a recent full backup.
        if (!isSimple && lastLog is not null)
        {
            // Example: limit 90 min and last log backup 120 min ago gives Critical, "No log backup
            // in 120 min".
            var logAge = (now - lastLog.Value).TotalMinutes;
            if (logAge > thresholds.LogMaxAgeMinutes)
            {
                return new BackupRpoVerdict
                {
                    Level = BackupStatusLevel.Critical,
                    Reason = $"No log backup in {FormatAge(logAge)} (limit {thresholds.LogMaxAgeMinutes} min)",
                    RecoveryPointAgeMinutes = logAge
                };
            }
        }

        // The data that would actually come back: everything up to the newest restorable point.
        // SIMPLE recovery keeps no log backups, so the newest full or differential is the whole answer.
        var newestRestorable = isSimple
            ? Newest(lastFull, lastDiff)
            : Newest(lastFull, lastDiff, lastLog);
        // With a log backup newer than the full, the recovery point is the log time, e.g. log 15
        // min ago gives 15 even if the full is 3 days old.
        var recoveryPointAge = newestRestorable.HasValue ? (now - newestRestorable.Value).TotalMinutes : (double?)null;

        // The full-age check runs after the log checks, so a stale log is reported ahead of a
        // stale full backup.
        var fullAgeHours = (now - lastFull.Value).TotalHours;
        if (fullAgeHours > thresholds.FullMaxAgeHours)
        {
            return new BackupRpoVerdict
            {
                Level = BackupStatusLevel.Critical,
                Reason = $"Last full backup {FormatAge(fullAgeHours * 60)} ago (limit {thresholds.FullMaxAgeHours} h)",
                RecoveryPointAgeMinutes = recoveryPointAge
            };
        }

        // No full or differential backup within the limit: a restore would have to replay
        // every transaction log taken since the newest of them.
        if (thresholds.DiffMaxAgeHours > 0 && fullAgeHours > thresholds.DiffMaxAgeHours)
        {
            // The null-forgiving operator holds because lastFull is non-null past the early return
            // above.
            var newestBaseline = Newest(lastFull, lastDiff)!.Value;
            var baselineAgeHours = (now - newestBaseline).TotalHours;
            // Example: limit 24 h, full 30 h ago, differential 10 h ago gives Ok; with no
            // differential it is a Warning at 30 h.
            if (baselineAgeHours > thresholds.DiffMaxAgeHours)
            {
                return new BackupRpoVerdict
                {
                    Level = BackupStatusLevel.Warning,
                    Reason = $"No full or differential backup in {FormatAge(baselineAgeHours * 60)} " +
                             $"(limit {thresholds.DiffMaxAgeHours} h) — a restore would have to replay every log since",
                    RecoveryPointAgeMinutes = recoveryPointAge
                };
            }
        }

        return new BackupRpoVerdict
        {
            Level = BackupStatusLevel.Ok,
            Reason = isSimple ? "Within thresholds (SIMPLE recovery, no log backups expected)" : "Within thresholds",
            RecoveryPointAgeMinutes = recoveryPointAge
        };
    }

    private static DateTime? Newest(params DateTime?[] candidates)
    {
        DateTime? newest = null;
        foreach (var candidate in candidates)
        {
            if (candidate is null)
                continue;
            if (newest is null || candidate.Value > newest.Value)
                newest = candidate;
        }
        return newest;
    }

    private static string FormatAge(double minutes)
    {
        // Example: 89 min gives "89 min", 150 min gives "3 h" (2.5 rounded), 3000 min (50 h) gives
        // "2 d".
        if (minutes < 90)
            return $"{minutes:F0} min";
        var hours = minutes / 60;
        return hours < 48 ? $"{hours:F0} h" : $"{hours / 24:F0} d";
    }
}
