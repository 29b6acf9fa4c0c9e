using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Diagnostics;

namespace SqlServerHealthMonitor.Pages;

/// <summary>
/// Shared error page. Shows a request id that operators can look up in
/// the server logs without exposing any failure details to the browser.
/// </summary>
// Explicit error responses must not be browser-cached.
[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[IgnoreAntiforgeryToken]
public class ErrorModel(ILogger<ErrorModel> logger) : PageModel
{
    private readonly ILogger<ErrorModel> _logger = logger;

    /// <summary>
    /// Correlation-friendly request id. Prefers
    /// <see cref="Activity.Current"/>'s id, falls back to
    /// <c>HttpContext.TraceIdentifier</c>.
    /// </summary>
    public string? RequestId { get; set; }

    /// <summary>
    /// True when there's a request id to display.
    /// </summary>
    public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

    /// <summary>
    /// Only this handler sets RequestId. A request that runs no handler leaves it null, and
    /// ShowRequestId then hides the id.
    /// </summary>
    public void OnGet()
    {
        // HttpContext.TraceIdentifier covers the case where no Activity
        // span has started.
        RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
    }
}
