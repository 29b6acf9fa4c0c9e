/*
 * Shows a licence summary for the server fleet and lets admins re-run the assessment for one
 * server or for every server in that summary. GET loads the summary from the optimization service.
 * The POST handler runs assessments, writes an audit entry, stores a status or error message in
 * TempData and redirects back, so the result appears on the next load.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Reports;

public class LicenseModel : PageModel
{
    private readonly ILicenseOptimizationService _service;
    private readonly IAuditLogger _auditLogger;
    private readonly ILogger<LicenseModel> _logger;

    public LicenseFleetSummary Summary { get; set; } = new();
    public string ErrorMessage { get; set; } = string.Empty;

    public LicenseModel(
        ILicenseOptimizationService service,
        IAuditLogger auditLogger,
        ILogger<LicenseModel> logger)
    {
        _service = service;
        _auditLogger = auditLogger;
        _logger = logger;
    }

    public async Task OnGetAsync(CancellationToken ct)
    {
        try
        {
            Summary = await _service.GetFleetSummaryAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading license fleet summary");
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>Bewertung einer Instanz (oder aller) neu ausführen.</summary>
    public async Task<IActionResult> OnPostAssessAsync(string? serverId, CancellationToken ct)
    {
        // The role is checked inside the handler, so non-admins get a forbid result before any
        // assessment runs.
        if (!User.IsInRole("Admin")) return Forbid();
        try
        {
            // A blank or missing serverId means all servers: the fleet summary is fetched first,
            // and each row's server is assessed in turn, awaiting each call before the next.
            if (string.IsNullOrWhiteSpace(serverId))
            {
                var summary = await _service.GetFleetSummaryAsync(ct);
                foreach (var row in summary.Rows)
                    await _service.RunAssessmentAsync(row.Server.Id, ct);
                await _auditLogger.LogAsync("LicenseAssessment.RunAll",
                    $"{summary.Rows.Count} Instanz(en) bewertet", null, true, null);
                TempData["StatusMessage"] = $"{summary.Rows.Count} Instanz(en) neu bewertet.";
            }
            else
            {
                var assessment = await _service.RunAssessmentAsync(serverId, ct);
                await _auditLogger.LogAsync("LicenseAssessment.Run",
                    $"Server {serverId}: {assessment.Verdict}", null, true, null);
                TempData["StatusMessage"] = "Bewertung abgeschlossen.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "License assessment failed");
            TempData["ErrorMessage"] = ex.Message;
        }
        // Both success and caught failures end in a redirect to this page, and TempData carries
        // the status or error message to the following GET.
        return RedirectToPage();
    }
}
