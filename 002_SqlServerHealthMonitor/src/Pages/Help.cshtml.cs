using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages;

/// <summary>
/// The in-app help: without a slug the table of contents, with one the topic in the current
/// culture (404 when that culture has none with the slug).
/// </summary>
public class HelpModel : PageModel
{
    private readonly IHelpService _help;

    public HelpModel(IHelpService help) => _help = help;

    public HelpToc Toc { get; private set; } = default!;
    public HelpTopic? Topic { get; private set; }

    public IActionResult OnGet(string? slug)
    {
        var culture = CultureInfo.CurrentUICulture.Name;
        Toc = _help.GetToc(culture);
        if (slug is null) return Page();
        Topic = _help.GetTopic(culture, slug);
        return Topic is null ? NotFound() : Page();
    }
}
