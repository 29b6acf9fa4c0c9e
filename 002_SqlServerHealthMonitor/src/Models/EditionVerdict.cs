/*
 * Outcomes of judging whether a server can change its edition.
 */
namespace SqlServerHealthMonitor.Models;

public enum EditionVerdict
{
    Unknown,
    NoChange,
    DowngradeToStandard,
    BlockedByFeature,
    BlockedByCapacity
}
