using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Pure, deterministic evaluation of a SQL Server Enterprise instance against
/// the rules of the <i>Enterprise → Standard Edition Changeover Guidelines</i>.
///
/// Deliberately free of I/O, EF and DMV access — every method is a static
/// function of its inputs so the cascade can be unit-tested without a server.
/// The collector harvests the raw facts; this class only judges them.
///
/// <para><b>Licensing model:</b> SQL Server per-core licensing counts cores,
/// with a minimum of 4 cores per socket; licences are sold in two-core packs.</para>
/// </summary>
public static class LicenseRuleEvaluator
{
    /// <summary>Standard Edition ceiling: 4 sockets or 24 cores, whichever is first reached.</summary>
    public const int StandardMaxCores = 24;

    public const int StandardMaxSockets = 4;

    /// <summary>Standard Edition memory ceiling, guideline figure: 128 GB.</summary>
    public const long StandardMaxMemoryMB = 128L * 1024;

    /// <summary>
    /// Licensable cores of the instance.
    ///
    /// <para>Uses sockets × cores per socket when both are known, otherwise the
    /// logical processor count. The result is raised to at least 4 cores per
    /// socket (an unknown socket count counts as 1) and rounded up to the next
    /// even figure, since licences are sold in two-core packs.</para>
    /// </summary>
    /// <param name="cpuCount">Logical processors the OS exposes (<c>cpu_count</c>, or <c>scheduler_count</c>).</param>
    /// <param name="socketCount">Physical sockets, where known — unknown is treated as 1.</param>
    /// <param name="coresPerSocket">Physical cores per socket, where known (0 / null when not).</param>
    public static int CalculateLicensableCores(int cpuCount, int? socketCount, int? coresPerSocket)
    {
        // A negative or zero cpuCount counts as unknown, so the function returns 0 unless sockets
        // and cores per socket are both known.
        var cores = cpuCount > 0 ? cpuCount : 0;

        // Physical topology, when fully known, replaces the logical count, so hyper-threaded
        // siblings are not licensed twice.
        if (socketCount is > 0 && coresPerSocket is > 0)
            cores = socketCount.Value * coresPerSocket.Value;

        if (cores <= 0)
            return 0;

        // The per-socket minimum — raises, never lowers.
        var sockets = socketCount is > 0 ? socketCount.Value : 1;
        // Example: 1 socket with 2 cores gives max(2, 4) = 4; 2 sockets with 3 cores gives max(6,
        // 8) = 8.
        var licensable = Math.Max(cores, sockets * 4);

        // An odd figure is rounded up to a whole pack: 5 cores becomes 6, or 3 packs.
        return licensable % 2 == 0 ? licensable : licensable + 1;
    }

    /// <summary>
    /// Core-pack count for a licensable core figure — packs are sold, and
    /// therefore paid for, in two-core blocks.
    /// </summary>
    public static int CorePacksFor(int licensableCores)
        => licensableCores <= 0 ? 0 : licensableCores / 2;

    /// <summary>
    /// Servicepack level of <c>SERVERPROPERTY('ProductLevel')</c> — "RTM",
    /// "SP1", "SP2" — as a number. 0 for RTM or an unrecognisable value.
    /// </summary>
    public static int ParseServicePack(string? productLevel)
    {
        if (string.IsNullOrWhiteSpace(productLevel))
            return 0;

        // Trim lets padded values such as " SP2 " still parse as 2.
        var trimmed = productLevel.Trim();
        if (!trimmed.StartsWith("SP", StringComparison.OrdinalIgnoreCase))
            return 0;

        // The text after "SP" must be a whole integer; "SP1a" or a bare "SP" yields 0, so such
        // instances are judged as RTM.
        return int.TryParse(trimmed.AsSpan(2), out var sp) ? sp : 0;
    }

    /// <summary>
    /// Whether a 2016 instance carries the <b>SP1</b> code base.
    ///
    /// <para>This is the gate the guidelines put on the whole "Ab 2016 SP1"
    /// cluster — compression, partitioning, In-Memory OLTP, columnstore,
    /// multiple filestream containers, change data capture. On any SQL Server
    /// 2016 below SP1 those features are still Enterprise-only, so an instance
    /// carrying one must stay Enterprise. Later major versions are the SP1 code
    /// base from <b>2017</b> onward, so their service-pack level is moot.</para>
    ///
    /// <para><b>13.0.x is SQL Server 2016</b>, not 2017: 12 is SQL Server 2014,
    /// 13 is 2016, 14 is 2017, 15 is 2019, 16 is 2022.</para>
    /// </summary>
    public static bool HasSp1FeatureParity(int majorVersion, string? productLevel)
        => majorVersion > 13 || (majorVersion == 13 && ParseServicePack(productLevel) >= 1);

    /// <summary>
    /// Classifies one Enterprise-only feature for the changeover cascade —
    /// whether it blocks the move to Standard Edition, and a human-readable
    /// reason carrying the exact guideline rule.
    /// </summary>
    public static (bool blocks, string detail) ClassifyFeature(
        string featureName, int majorVersion, string? productLevel)
    {
        var sp1Parity = HasSp1FeatureParity(majorVersion, productLevel);
        var version = VersionLabel(majorVersion, productLevel);

        // Normalise drops every non-alphanumeric character and lowercases, so "In-Memory OLTP" and
        // "InMemoryOLTP" both match "inmemoryoltp".
        switch (Normalise(featureName))
        {
            case "compression":
            case "partitioning":
            case "inmemoryoltp":
            case "columnstoreindex":
            case "multiplefscontainers":
            case "changedatacapture":
                return sp1Parity
                    ? (false, $"Ab SQL Server 2016 SP1 auch in Standard enthalten — {version} erfüllt das, kein Blocker.")
                    : (true, $"Vor SQL Server 2016 SP1 nur in Enterprise — {version} erfüllt das nicht.");

            case "transparentdataencryption":
                // Major version 15 is SQL Server 2019, the first release the Standard rule here
                // accepts for TDE.
                return majorVersion >= 15
                    ? (false, $"Ab SQL Server 2019 auch in Standard enthalten — {version} erfüllt das, kein Blocker.")
                    : (true, $"Transparent Data Encryption ist vor SQL Server 2019 Enterprise-exklusiv — {version} erfüllt das nicht.");

            case "resourcegovernor":
                return (true, "Resource Governor ist in allen Versionen Enterprise-exklusiv.");

            case "databasesnapshot":
                return (true, "Datenbank-Snapshots sind in allen Versionen Enterprise-exklusiv.");

            case "availabilitygroup":
                return (true,
                    "Vollwertige Verfügbarkeitsgruppen sind Enterprise-exklusiv (Standard bietet nur Basic AGs: eine Datenbank, zwei Replikate, kein lesbares Sekundär).");

            default:
                // A feature the evaluator does not know at all: surface it
                // rather than silently waving the instance through to Standard.
                return (true, $"Unbekanntes Enterprise-Merkmal \"{featureName}\" — vorsichtshalber als Blocker gewertet.");
        }
    }

    /// <summary>
    /// Whether the instance exceeds Standard Edition — more than 24 licensable
    /// cores or more than 128 GB of memory.
    /// <para>Memory compares against <c>maxServerMemoryMB</c> when it is set to a
    /// real limit and falls back to physical memory otherwise.</para>
    /// </summary>
    public static bool ExceedsStandardCapacity(int licensableCores, long maxServerMemoryMB, long physicalMemoryMB)
    {
        if (licensableCores > StandardMaxCores)
            return true;

        // A zero, negative or int.MaxValue-or-above setting is treated as no real limit, and
        // physical memory decides instead.
        var usableMemory = maxServerMemoryMB > 0L && maxServerMemoryMB < int.MaxValue
            ? maxServerMemoryMB
            : physicalMemoryMB;

        // Strictly greater: exactly 131072 MB, like exactly 24 cores, still fits Standard.
        return usableMemory > StandardMaxMemoryMB;
    }

    /// <summary>
    /// Whether SQL Server reports an Enterprise edition at all. The match is on
    /// the edition text, so this stays true for every flavour of Enterprise.
    /// </summary>
    public static bool IsEnterpriseEdition(string? edition)
        => !string.IsNullOrWhiteSpace(edition)
           && edition.Contains("Enterprise", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The instance's standing against the guidelines — see
    /// <see cref="EditionVerdict"/>.
    ///
    /// <para>Azure engine editions return <see cref="EditionVerdict.NoChange"/>
    /// unconditionally: those platforms are subscription-billed, so per-core
    /// Enterprise→Standard licensing has no meaning for them.</para>
    /// </summary>
    public static EditionVerdict EvaluateVerdict(
        string? edition,
        int engineEdition,
        IEnumerable<LicenseFeatureBlocker> blockers,
        int licensableCores,
        long maxServerMemoryMB,
        long physicalMemoryMB)
    {
        // Azure SQL Database / Managed Instance run subscription-based billing,
        // so SQL Server's per-core licensing model does not apply.
        if (engineEdition is 5 or 6 or 8 or 9 or 11)
            return EditionVerdict.NoChange;

        // Checked after the Azure test, so an Azure engine never reaches this check whatever its
        // edition text.
        if (!IsEnterpriseEdition(edition))
            return EditionVerdict.NoChange;

        // Feature blockers are checked before capacity, so an instance failing both reports
        // BlockedByFeature.
        if (blockers.Any(b => b.BlocksStandard))
            return EditionVerdict.BlockedByFeature;

        if (ExceedsStandardCapacity(licensableCores, maxServerMemoryMB, physicalMemoryMB))
            return EditionVerdict.BlockedByCapacity;

        return EditionVerdict.DowngradeToStandard;
    }

    /// <summary>
    /// Estimated <b>annual</b> license saving, in the same currency as the
    /// configured prices, if the instance were downgraded to Standard Edition.
    /// Returns null when no figure can honestly be produced: the instance is not
    /// a candidate (see <see cref="EditionVerdict.DowngradeToStandard"/>), no core
    /// figure is known, or either price is missing.
    /// <para>Deliberately not a "total licensing change cost" — the guidelines
    /// require a qualified economist for that (see the page's economist notice).
    /// This is only the per-pack price difference times the core packs.</para>
    /// </summary>
    public static decimal? EstimateAnnualSavings(
        EditionVerdict verdict, int corePacks, decimal enterprisePricePerPack, decimal standardPricePerPack)
    {
        if (verdict != EditionVerdict.DowngradeToStandard)
            return null;

        if (corePacks <= 0)
            return null;

        if (enterprisePricePerPack <= 0m || standardPricePerPack <= 0m)
            return null;

        var savingPerPack = enterprisePricePerPack - standardPricePerPack;
        // Example: Enterprise 7000 and Standard 1800 per pack with 4 packs gives 5200 × 4 = 20800;
        // Standard at or above Enterprise yields null rather than zero or a negative figure.
        return savingPerPack <= 0m ? null : savingPerPack * corePacks;
    }

    /// <summary>
    /// A null name becomes empty, which matches no case and lands in the default blocker branch.
    /// </summary>
    private static string Normalise(string featureName)
        => new string([.. (featureName ?? string.Empty).Where(char.IsLetterOrDigit)]).ToLowerInvariant();

    private static string VersionLabel(int majorVersion, string? productLevel)
    {
        // An unknown major falls back to a label with the raw number, so the detail text always
        // names the version.
        var baseLabel = majorVersion switch
        {
            16 => "SQL Server 2022",
            15 => "SQL Server 2019",
            14 => "SQL Server 2017",
            13 => "SQL Server 2016",
            12 => "SQL Server 2014",
            11 => "SQL Server 2012",
            _ => $"SQL Server (Major {majorVersion})",
        };

        // ProductLevel is already prefixed with "SP" ("SP1", "SP2"), so it
        // reads fine appended to the year.
        return string.IsNullOrWhiteSpace(productLevel) ? baseLabel : $"{baseLabel} {productLevel}";
    }
}
