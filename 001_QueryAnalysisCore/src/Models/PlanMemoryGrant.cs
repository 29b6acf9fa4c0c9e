/*
 * Holds one plan's memory figures in KB, each nullable, and derives flags, a fallback request
 * size, a usage percentage and MB values from them on every read.
 */
namespace QueryAnalysis.Core.Models;

public class PlanMemoryGrant
{
    public long? SerialDesiredKb { get; set; }

    public long? DesiredKb { get; set; }
    public long? RequestedKb { get; set; }
    public long? GrantedKb { get; set; }
    public long? MaxUsedKb { get; set; }

    public long? GrantWaitSeconds { get; set; }
    public string? FeedbackAdjusted { get; set; }

    /// <summary>
    /// Counts as measured only when both the granted and max-used sizes are known; either one alone
    /// leaves the grant request-only.
    /// </summary>
    public bool IsMeasured => GrantedKb.HasValue && MaxUsedKb.HasValue;
    public bool IsRequestOnly => !IsMeasured;
    /// <summary>
    /// Null and zero both read as no wait.
    /// </summary>
    public bool HasGrantWait => GrantWaitSeconds is > 0;
    public bool HasFeedback => !string.IsNullOrEmpty(FeedbackAdjusted);
    /// RequestedKb when present, else DesiredKb, else SerialDesiredKb.
    public long? AskedKb => RequestedKb ?? DesiredKb ?? SerialDesiredKb;

    /// <summary>
    /// Null unless the grant is positive, which keeps zero out of the division; a grant of 2048
    /// with 512 used gives 25.0.
    /// </summary>
    public double? UsedPercent =>
        GrantedKb is > 0 && MaxUsedKb is { } used ? used * 100.0 / GrantedKb!.Value : null;

    /// <summary>
    /// Divides by 1024.0, so 1536 KB becomes 1.5 MB.
    /// </summary>
    public double? GrantedMb => GrantedKb.HasValue ? GrantedKb.Value / 1024.0 : null;
    public double? MaxUsedMb => MaxUsedKb.HasValue ? MaxUsedKb.Value / 1024.0 : null;
    public double? AskedMb => AskedKb.HasValue ? AskedKb.Value / 1024.0 : null;
}
