/*
 * Stores the chosen UI culture in the ASP.NET Core request-culture cookie, then sends the browser
 * back to a page inside the app.
 */
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Controllers;

[Route("[controller]")]
public class LanguageController : Controller
{
    [HttpPost("SetLanguage")]
    public IActionResult SetLanguage(string culture, string returnUrl)
    {
        // The cookie uses the provider's default name and value format, so the localization
        // middleware reads it on later requests; it lasts one year and is marked essential so
        // cookie-consent policy does not drop it.
        Response.Cookies.Append(
            CookieRequestCultureProvider.DefaultCookieName,
            CookieRequestCultureProvider.MakeCookieValue(new RequestCulture(culture)),
            new CookieOptions
            {
                Expires = DateTimeOffset.UtcNow.AddYears(1),
                IsEssential = true,
                SameSite = SameSiteMode.Lax
            }
        );
        // LocalRedirect only accepts app-local URLs; a null returnUrl falls back to the site root.
        return LocalRedirect(returnUrl ?? "/");
    }
}
