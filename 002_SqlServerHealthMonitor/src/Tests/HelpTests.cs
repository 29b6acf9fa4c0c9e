/*
 * Checks the help feature through four routes. It renders the _HelpButton partial directly with
 * the Razor view engine, fetches topic and contents pages over HTTP, and checks that an unknown
 * slug returns 404. It also asks IHelpService for topics by culture name. German is what a client
 * gets before it chooses a language; posting to /Language/SetLanguage switches the following
 * requests of that same client. The contents test walks both languages and expects every slug in
 * ViewSlugs to be linked.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using SqlServerHealthMonitor.Services;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>The help: the button's link, the topic page in both languages, the contents, 404.</summary>
public class HelpTests : IClassFixture<AppFactory>
{
    /// <summary>The slugs the views pass to _HelpButton.</summary>
    private static readonly string[] ViewSlugs =
        { "concepts-queries", "concepts-waits", "concepts-blocking", "concepts-tempdb", "concepts-storage", "concepts-login-activity" };

    private readonly AppFactory _app;

    public HelpTests(AppFactory app) => _app = app;

    /// <summary>
    /// Renders Pages/Shared/_HelpButton.cshtml as a page's &lt;partial&gt; does (none of the
    /// pages that use it is in the build yet).
    /// </summary>
    private async Task<string> RenderHelpButtonAsync(string slug)
    {
        // The scope's provider is set as RequestServices so that services the view injects can be
        // resolved during rendering.
        using var scope = _app.Services.CreateScope();
        var services = scope.ServiceProvider;
        var context = new ActionContext(new DefaultHttpContext { RequestServices = services }, new RouteData(), new ActionDescriptor());
        // The view is looked up by its absolute path with no executing page, and View! assumes it
        // is found.
        var view = services.GetRequiredService<IRazorViewEngine>().GetView(null, "/Pages/Shared/_HelpButton.cshtml", isMainPage: false).View!;
        // The slug is the string model the partial turns into its link.
        var viewData = new ViewDataDictionary<string>(new EmptyModelMetadataProvider(), new ModelStateDictionary()) { Model = slug };
        using var writer = new StringWriter();
        // ViewContext takes a TempData dictionary, so one is built over the app's registered
        // provider even though the partial is rendered outside a request.
        var tempData = new TempDataDictionary(context.HttpContext, services.GetRequiredService<ITempDataProvider>());
        await view.RenderAsync(new ViewContext(context, view, viewData, tempData, writer, new HtmlHelperOptions()));
        return writer.ToString();
    }

    [Fact]
    public async Task Help_button_links_to_a_topic_the_help_page_serves_in_German_and_English()
    {
        var button = await RenderHelpButtonAsync("concepts-waits");
        Assert.Contains("href=\"/help/concepts-waits\"", button);

        var client = _app.Client();
        var german = await client.GetStringAsync("/help/concepts-waits");
        // No language has been chosen on this client yet, so the German title is expected.
        Assert.Contains("<h2>Wartestatistiken</h2>", german);

        await AppFactory.PostFormAsync(client, "/Language/SetLanguage",
            new() { ["culture"] = "en", ["returnUrl"] = "/help" }, formPage: "/help");
        var english = await client.GetStringAsync("/help/concepts-waits");
        Assert.Contains("<h2>Wait statistics</h2>", english);
        Assert.Contains("Signal wait", english);
    }

    [Fact]
    public async Task Unknown_slug_gives_404()
    {
        var client = _app.Client();
        // A made-up slug gets 404, while a known one on the same route answers 200.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/help/concepts-nothing")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/help/concepts-tempdb")).StatusCode);
    }

    [Fact]
    public async Task Contents_list_every_slug_the_views_reference_in_both_languages()
    {
        var client = _app.Client();
        foreach (var culture in new[] { "de", "en" })
        {
            // The language is set before each contents read because the client keeps it for the
            // requests that follow.
            await AppFactory.PostFormAsync(client, "/Language/SetLanguage",
                new() { ["culture"] = culture, ["returnUrl"] = "/help" }, formPage: "/help");
            var contents = await client.GetStringAsync("/help");
            Assert.All(ViewSlugs, slug => Assert.Contains($"href=\"/help/{slug}\"", contents));
        }
    }

    [Fact]
    public void Culture_names_pick_their_language_and_others_fall_back_to_German()
    {
        var help = _app.Services.GetRequiredService<IHelpService>();
        // "en-US" resolves by its language to the English topic, while "fr" has no topics of its
        // own and falls back to German.
        Assert.Equal("Wait statistics", help.GetTopic("en-US", "concepts-waits")!.Title);
        Assert.Equal("Wartestatistiken", help.GetTopic("fr", "concepts-waits")!.Title);
    }
}
