/*
 * Backs the privacy page; its GET handler does no work and sets no page state.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace SqlServerHealthMonitor.Pages;

public class PrivacyModel : PageModel
{
    private readonly ILogger<PrivacyModel> _logger;

    public PrivacyModel(ILogger<PrivacyModel> logger)
    {
        _logger = logger;
    }

    public void OnGet()
    {
    }
}
