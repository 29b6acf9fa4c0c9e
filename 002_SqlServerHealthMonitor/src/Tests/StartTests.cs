/*
 * Checks the web app's start over HTTP. An anonymous request to a protected page is redirected to
 * the Identity login page. The admin's password then opens that page, while a wrong one does not.
 * Posting a culture turns the Privacy page from German to English. xUnit gives all three tests one
 * shared AppFactory instance.
 */
using System.Net;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>The start: the first admin signs in, a wrong password does not, the language switches.</summary>
public class StartTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public StartTests(AppFactory app) => _app = app;

    [Fact]
    public async Task First_admin_signs_in_and_reaches_a_page_behind_authorize()
    {
        var client = _app.Client();
        var anonymous = await client.GetAsync("/performance/trends");
        Assert.Equal(HttpStatusCode.Redirect, anonymous.StatusCode);
        Assert.Contains("/Identity/Account/Login", anonymous.Headers.Location!.ToString());

        var signIn = await AppFactory.SignInAsync(client, AppFactory.AdminUser, AppFactory.AdminPassword);
        // A successful sign-in answers with a redirect, so only the later 200 proves the cookie
        // works.
        Assert.Equal(HttpStatusCode.Redirect, signIn.StatusCode);
        var page = await client.GetAsync("/performance/trends");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains(AppFactory.AdminUser, await page.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Wrong_password_is_refused_with_a_message()
    {
        var client = _app.Client();
        var signIn = await AppFactory.SignInAsync(client, AppFactory.AdminUser, "not-the-password1!");
        // A refused sign-in shows the form again with 200 instead of redirecting.
        Assert.Equal(HttpStatusCode.OK, signIn.StatusCode);
        Assert.Contains("Invalid login attempt", await signIn.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/performance/trends")).StatusCode);
    }

    [Fact]
    public async Task Language_switch_changes_a_localized_string()
    {
        var client = _app.Client();
        // German is the starting language, so the later absence of this word shows that the switch
        // took effect.
        Assert.Contains("Datenschutz", await client.GetStringAsync("/Privacy"));

        var switched = await AppFactory.PostFormAsync(client, "/Language/SetLanguage",
            new() { ["culture"] = "en", ["returnUrl"] = "/Privacy" }, formPage: "/Privacy");
        Assert.Equal("/Privacy", switched.Headers.Location!.ToString());
        Assert.Contains("Privacy", await client.GetStringAsync("/Privacy"));
        Assert.DoesNotContain("Datenschutz", await client.GetStringAsync("/Privacy"));
    }
}
