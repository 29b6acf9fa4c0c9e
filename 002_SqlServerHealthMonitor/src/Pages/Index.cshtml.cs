/*
 * Answers a GET on the index page by redirecting the browser to the Dashboard page.
 */
using SqlServerHealthMonitor.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace SqlServerHealthMonitor.Pages;

public class IndexModel : PageModel
{
    public IActionResult OnGet()
    {
        return RedirectToPage("/Dashboard");
    }
}
