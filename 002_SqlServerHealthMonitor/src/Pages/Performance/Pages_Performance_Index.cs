/*
 * Renders the /performance dashboard for one selected SQL Server instance: a header with links to
 * the analysis pages, a server picker, then either a "no server selected" card or placeholder
 * cards that browser script fills from JSON. ExecuteAsync writes the HTML top to bottom, reading
 * SelectedServerId, ServerSelectList and HealthMetrics from the page model and labels from
 * SharedLocalizer. On load the script calls the Metrics and IndexHealth handlers of this same
 * route and swaps spinners for values. Changing the picker navigates to a new URL rather than
 * posting, and a 60-second timer re-fetches the JSON while the tab is visible.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(global::SqlServerHealthMonitor.Pages.Performance.Pages_Performance_Index), @"mvc.1.0.razor-page", @"/Pages/Performance/Index.cshtml")]

namespace SqlServerHealthMonitor.Pages.Performance
{
    #line hidden
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.Extensions.Localization;
    /// <summary>
    /// The route metadata places the page at "/performance". Every link, the picker navigation and
    /// both JSON fetches in the script below build URLs on this path, so changing the route means
    /// changing those strings as well.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("RouteTemplate", "/performance")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Performance/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Performance_Index : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 0649
        /// <summary>
        /// Holds the tag-helper context of the option element being rendered. It is set by
        /// __tagHelperScopeManager.Begin and handed back by End, so it is only meaningful between
        /// those two calls.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        #pragma warning restore 0649
        /// <summary>
        /// One runner is shared by every option element. RunAsync executes the helpers added to the
        /// current execution context, so it works on whichever context is current at the time.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Scratch buffer that holds attribute text captured between BeginWriteTagHelperAttribute
        /// and EndWriteTagHelperAttribute. It is overwritten for each attribute, and each value is
        /// copied out before the next capture starts.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created lazily on first use. A TagHelperScopeManager needs the page's
        /// StartTagHelperWritingScope and EndTagHelperWritingScope delegates, so building it on
        /// demand makes sure those members exist first. After creation the same instance serves
        /// every option element.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Reused as a slot for the current option helper. CreateTagHelper fills it with a fresh
        /// instance on each loop pass, so no Value carries over from one server to the next.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page in document order. Literal HTML goes through WriteLiteral
        /// unencoded, and model and localizer values go through Write, which HTML-encodes them. The
        /// order of calls is the order of the markup, so moving a call moves its output.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (1,2)-(3,1) "Pages/Performance/Index.cshtml"
  
    // The title is stored in the view data rather than written out. Code outside this page that
    // shares the view data, such as a layout, can read it and put it in the document title.
    ViewData["Title"] = "Performance Overview";

#line default
#line hidden
#nullable disable
WriteLiteral("\n<div class=\"container-fluid\">\n    <div class=\"row mb-4\">\n        <div class=\"col-12 d-flex justify-content-between align-items-center\">\n            <div>\n                <h1 class=\"display-5\">\n                    <i class=\"fas fa-tachometer-alt me-2\"></i>Performance Overview\n                </h1>\n                <p class=\"lead\">");
            Write(
#nullable restore
#line (15,36)-(15,83) "Pages/Performance/Index.cshtml"
          SharedLocalizer["RealTimePerformanceMonitoringAndHealthSt"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral("</p>\n");
#nullable restore
#line (16,21)-(20,27) "Pages/Performance/Index.cshtml"
                    // When HealthMetrics is null, the whole "Last Updated" line is left out
                    // instead of showing an empty timestamp.
                    if (Model.HealthMetrics != null)
                    {
                        

#line default
#line hidden
#nullable disable

WriteLiteral("                    <small class=\"text-muted\">\n                        <i class=\"fas fa-clock me-1\"></i>\n                        Last Updated: <span id=\"lastUpdated\">");
#nullable restore
#line (19,63)-(19,131) "Pages/Performance/Index.cshtml"
// ToLocalTime converts to the time zone of the server process, not the browser's. The format
// string gives 24-hour time, so a quarter past two in the afternoon shows as 14:15:00.
Write(Model.HealthMetrics.LastUpdated.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));

#line default
#line hidden
#nullable disable

        WriteLiteral("</span>\n                    </small>\n");
#nullable restore
#line (21,27)-(21,28) "Pages/Performance/Index.cshtml"
                    }

#line default
#line hidden
#nullable disable

WriteLiteral("            </div>\n            <div class=\"btn-group\">\n                <button type=\"button\" class=\"btn btn-outline-primary\" id=\"refreshButton\" onclick=\"refreshData()\">\n                    <i class=\"fas fa-sync-alt me-1\"></i>Refresh\n                </button>\n                <div class=\"btn-group\">\n                    <button type=\"button\" class=\"btn btn-outline-secondary dropdown-toggle\" data-bs-toggle=\"dropdown\">\n                        <i class=\"fas fa-chart-line me-1\"></i>Analysis\n                    </button>\n                    <ul class=\"dropdown-menu\">\n                        <li>\n                            <a class=\"dropdown-item\"");
            // The last argument, 2, is the number of parts that make up this href: the literal
            // path prefix and Model.SelectedServerId. The same pattern repeats for each analysis
            // link in the dropdown and in the tools row.
            BeginWriteAttribute("href", " href=\"", 1655, "\"", 1723, 2);
            WriteAttributeValue("", 1662, "/performance/queries?SelectedServerId=", 1662, 38, true);
#nullable restore
#line (32,85)-(32,121) "Pages/Performance/Index.cshtml"
// isLiteral is false, so SelectedServerId is HTML-encoded when it is written. It is not
// URL-encoded, unlike the client-side links, which wrap the id in encodeURIComponent. An empty id
// leaves the query parameter with no value.
WriteAttributeValue("", 1700, Model.SelectedServerId, 1700, 23, false);

#line default
#line hidden
#nullable disable

            EndWriteAttribute();
WriteLiteral(">\n                                <i class=\"fas fa-search me-2\"></i>Query Analysis\n                            </a>\n                        </li>\n                        <li>\n                            <a class=\"dropdown-item\"");
            BeginWriteAttribute("href", " href=\"", 1951, "\"", 2026, 2);
            WriteAttributeValue("", 1958, "/performance/query-analysis?SelectedServerId=", 1958, 45, true);
#nullable restore
#line (36,92)-(36,128) "Pages/Performance/Index.cshtml"
WriteAttributeValue("", 2003, Model.SelectedServerId, 2003, 23, false);

#line default
#line hidden
#nullable disable

            EndWriteAttribute();
WriteLiteral(">\n                                <i class=\"fas fa-microscope me-2\"></i>Deep Query Analysis\n                            </a>\n                        </li>\n                        <li>\n                            <a class=\"dropdown-item\"");
            BeginWriteAttribute("href", " href=\"", 2263, "\"", 2329, 2);
            WriteAttributeValue("", 2270, "/performance/waits?SelectedServerId=", 2270, 36, true);
#nullable restore
#line (40,83)-(40,119) "Pages/Performance/Index.cshtml"
WriteAttributeValue("", 2306, Model.SelectedServerId, 2306, 23, false);

#line default
#line hidden
#nullable disable

            EndWriteAttribute();
WriteLiteral(">\n                                <i class=\"fas fa-clock me-2\"></i>Wait Statistics\n                            </a>\n                        </li>\n                        <li>\n                            <a class=\"dropdown-item\"");
            BeginWriteAttribute("href", " href=\"", 2557, "\"", 2633, 2);
            WriteAttributeValue("", 2564, "/performance/missing-indexes?SelectedServerId=", 2564, 46, true);
#nullable restore
#line (44,92)-(44,128) "Pages/Performance/Index.cshtml"
WriteAttributeValue("", 2610, Model.SelectedServerId, 2610, 23, false);

#line default
#line hidden
#nullable disable

            EndWriteAttribute();
WriteLiteral(">\n                                <i class=\"fas fa-search-plus me-2\"></i>Missing Indexes\n                            </a>\n                        </li>\n                        <li><hr class=\"dropdown-divider\"></li>\n                        <li>\n                            <a class=\"dropdown-item\"");
            BeginWriteAttribute("href", " href=\"", 2930, "\"", 3003, 2);
            WriteAttributeValue("", 2937, "/performance/index-health?SelectedServerId=", 2937, 43, true);
#nullable restore
#line (49,87)-(49,123) "Pages/Performance/Index.cshtml"
WriteAttributeValue("", 2980, Model.SelectedServerId, 2980, 23, false);

#line default
#line hidden
#nullable disable

            EndWriteAttribute();
WriteLiteral(">\n                                <i class=\"fas fa-database me-2\"></i>Index Health\n                            </a>\n                        </li>\n                        <li>\n                            <a class=\"dropdown-item\"");
            BeginWriteAttribute("href", " href=\"", 3231, "\"", 3298, 2);
            WriteAttributeValue("", 3238, "/performance/trends?SelectedServerId=", 3238, 37, true);
#nullable restore
#line (53,78)-(53,114) "Pages/Performance/Index.cshtml"
WriteAttributeValue("", 3275, Model.SelectedServerId, 3275, 23, false);

#line default
#line hidden
#nullable disable

            EndWriteAttribute();
WriteLiteral(">\n                                <i class=\"fas fa-chart-line me-2\"></i>Trends\n                            </a>\n                        </li>\n                        <li>\n                            <a class=\"dropdown-item\"");
            BeginWriteAttribute("href", " href=\"", 3522, "\"", 3590, 2);
            WriteAttributeValue("", 3529, "/performance/history?SelectedServerId=", 3529, 38, true);
#nullable restore
#line (57,79)-(57,115) "Pages/Performance/Index.cshtml"
WriteAttributeValue("", 3567, Model.SelectedServerId, 3567, 23, false);

#line default
#line hidden
#nullable disable

            EndWriteAttribute();
WriteLiteral(">\n                                <i class=\"fas fa-history me-2\"></i>History\n                            </a>\n                        </li>\n                    </ul>\n                </div>\n            </div>\n        </div>\n    </div>\n\n    <!-- Server Selection -->\n    <!-- Korrigiertes Server Selection Form -->\n    <div class=\"row mb-4\">\n        <div class=\"col-12\">\n            <div class=\"card\">\n                <div class=\"card-body\">\n                    <div class=\"row g-3\">\n                        <div class=\"col-md-4\">\n                            <label class=\"form-label\" for=\"serverSelect\">");
            Write(
#nullable restore
#line (75,79)-(75,110) "Pages/Performance/Index.cshtml"
                                                                     SharedLocalizer["LabelServer"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral("</label>\n                            <select class=\"form-select\"\n                                    id=\"serverSelect\"\n                                    name=\"SelectedServerId\">\n");
#nullable restore
#line (80,33)-(84,37) "Pages/Performance/Index.cshtml"
                                // Writes one option per entry in ServerSelectList. The select has
                                // no tag-helper binding, so an option is marked as chosen only
                                // through the server.Selected branch below. A null list would
                                // throw when the loop starts.
                                foreach (var server in Model.ServerSelectList)
                                {
                                    if (server.Selected)
                                    {

#line default
#line hidden
#nullable disable

WriteLiteral("                                        ");
            // Opens the context for one option element. The async lambda is its content: it writes
            // server.Text HTML-encoded and runs only if the output content still needs producing
            // after the helpers have run.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "03dcdda4b3cce6add8e2d31934a6e827c5d8bde3f0bf7d991fd79cb55047618112364", async() => {
#nullable restore
#line (85,81)-(85,97) "Pages/Performance/Index.cshtml"
Write(server.Text);

#line default
#line hidden
#nullable disable
            }
            );
            // A new OptionTagHelper is created and added to the context for each option. Its Value
            // has to be set before RunAsync runs it.
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (85,90)-(85,103) "Pages/Performance/Index.cshtml"
// server.Value goes through WriteLiteral inside the capture scope, so it is captured as raw text.
// The resulting string becomes both the helper's Value and the rendered value attribute.
WriteLiteral(server.Value);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // Captures an empty value for "selected". With the Minimized style this renders as a
            // bare selected attribute, and only options whose server.Selected is true reach this
            // code.
            BeginWriteTagHelperAttribute();
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __tagHelperExecutionContext.AddHtmlAttribute("selected", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.Minimized);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no helper replaced the content, SetOutputContentAsync runs the content lambda, so
            // server.Text ends up between the option tags. Skipping this step would leave every
            // option without a visible label.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // End pops the option context and returns the enclosing one, or null here because
            // these options are not nested in another tag helper. Begin and End must stay paired
            // for each element.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
WriteLiteral("\n");
#nullable restore
#line (86,43)-(89,37) "Pages/Performance/Index.cshtml"
                                    }
                                    else
                                    {

#line default
#line hidden
#nullable disable

WriteLiteral("                                        ");
            // Same pipeline as the selected branch, but with no selected attribute. Only one
            // option in a list with at most one Selected entry is pre-chosen; if none is Selected,
            // the browser shows the first option.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "03dcdda4b3cce6add8e2d31934a6e827c5d8bde3f0bf7d991fd79cb55047618114699", async() => {
#nullable restore
#line (90,81)-(90,97) "Pages/Performance/Index.cshtml"
Write(server.Text);

#line default
#line hidden
#nullable disable
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (90,90)-(90,103) "Pages/Performance/Index.cshtml"
WriteLiteral(server.Value);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
WriteLiteral("\n");
#nullable restore
#line (92,37)-(93,33) "Pages/Performance/Index.cshtml"
                                    }
                                }

#line default
#line hidden
#nullable disable

            WriteLiteral("                            </select>\n                        </div>\n                    </div>\n                </div>\n            </div>\n        </div>\n    </div>\n\n\n");
#nullable restore
#line (105,5)-(110,9) "Pages/Performance/Index.cshtml"
        // This branch and the next one test the same condition with opposite results, so exactly
        // one of them renders: the placeholder card when SelectedServerId is null or empty, the
        // dashboard otherwise.
        if (string.IsNullOrEmpty(Model.SelectedServerId))
        {

#line default
#line hidden
#nullable disable

            // The placeholder card contains no element ids that the script looks up. The script
            // also skips all fetching when the serialized server id is empty, so this state makes
            // no network calls.
            WriteLiteral("        <div class=\"row\">\n            <div class=\"col-12\">\n                <div class=\"card\">\n                    <div class=\"card-body text-center py-5\">\n                        <i class=\"fas fa-server fa-3x text-muted mb-3\"></i>\n                        <h5>");
            Write(
#nullable restore
#line (116,30)-(116,64) "Pages/Performance/Index.cshtml"
                       SharedLocalizer["NoServerSelected"]

#line default
#line hidden
#nullable disable
            );
            WriteLiteral("</h5>\n                        <p class=\"text-muted\">");
            Write(
#nullable restore
#line (117,48)-(117,128) "Pages/Performance/Index.cshtml"
                                         SharedLocalizer["PleaseSelectAServerFromTheDropdownAboveT"]

#line default
#line hidden
#nullable disable
            );
            WriteLiteral("</p>\n                    </div>\n                </div>\n            </div>\n        </div>\n");
#nullable restore
#line (122,5)-(123,9) "Pages/Performance/Index.cshtml"
        }

        // Everything inside this branch is a shell of ids and spinners. No metric values are
        // rendered on the server; they arrive later through loadMetrics and loadIndexHealth.
        if (!string.IsNullOrEmpty(Model.SelectedServerId))
        {

#line default
#line hidden
#nullable disable

// The ids cpuValue, cpuBar, memoryValue, memoryDetail, connectionsValue, blockedCard, blockedTitle
// and blockedValue are looked up by renderMetrics. Renaming one makes renderMetrics throw, and
// loadMetrics then catches that and shows error markers in place of the values.
WriteLiteral(@"        <!-- Current System Metrics (filled async via /performance?handler=Metrics) -->
        <div class=""row mb-4"" id=""metricsRow"">
            <div class=""col-md-3 mb-3"">
                <div class=""card border-primary"">
                    <div class=""card-body text-center"">
                        <h5 class=""card-title text-primary"">");
            Write(
#nullable restore
#line (127,61)-(127,85) "Pages/Performance/Index.cshtml"
                   SharedLocalizer["CPUUsage"]

#line default
#line hidden
#nullable disable
            );
// cpuBar starts at width 0% with the grey bg-secondary class, and renderMetrics replaces both once
// data arrives. memoryDetail holds a non-breaking space so the card keeps its height while
// loading.
WriteLiteral(@"</h5>
                        <h2 id=""cpuValue"" class=""text-muted""><span class=""spinner-border spinner-border-sm""></span></h2>
                        <div class=""progress mt-2"" style=""height: 6px;"">
                            <div id=""cpuBar"" class=""progress-bar bg-secondary"" style=""width: 0%""></div>
                        </div>
                    </div>
                </div>
            </div>
            <div class=""col-md-3 mb-3"">
                <div class=""card border-info"">
                    <div class=""card-body text-center"">
                        <h5 class=""card-title text-info"">");
            Write(
#nullable restore
#line (136,59)-(136,91) "Pages/Performance/Index.cshtml"
                   SharedLocalizer["SQLServerMemory"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral(@"</h5>
                        <h2 id=""memoryValue"" class=""text-muted""><span class=""spinner-border spinner-border-sm""></span></h2>
                        <small id=""memoryDetail"" class=""text-muted"">&nbsp;</small>
                    </div>
                </div>
            </div>
            <div class=""col-md-3 mb-3"">
                <div class=""card border-warning"">
                    <div class=""card-body text-center"">
                        <h5 class=""card-title text-warning"">");
            Write(
#nullable restore
#line (144,61)-(144,89) "Pages/Performance/Index.cshtml"
                   SharedLocalizer["Connections"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral(@"</h5>
                        <h2 id=""connectionsValue"" class=""text-muted""><span class=""spinner-border spinner-border-sm""></span></h2>
                        <small class=""text-muted"">");
            Write(
#nullable restore
#line (146,52)-(146,84) "Pages/Performance/Index.cshtml"
                                   SharedLocalizer["ActiveSessions"]

#line default
#line hidden
#nullable disable
            );
// blockedCard and blockedTitle carry ids so that renderMetrics can recolor the whole card, not
// just the number, between danger and success.
WriteLiteral(@"</small>
                    </div>
                </div>
            </div>
            <div class=""col-md-3 mb-3"">
                <div id=""blockedCard"" class=""card border-secondary"">
                    <div class=""card-body text-center"">
                        <h5 id=""blockedTitle"" class=""card-title text-secondary"">");
            Write(
#nullable restore
#line (151,86)-(151,117) "Pages/Performance/Index.cshtml"
                                                             SharedLocalizer["BlockedProcesses"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral("</h5>\n                        <h2 id=\"blockedValue\" class=\"text-muted\"><span class=\"spinner-border spinner-border-sm\"></span></h2>\n                        <small class=\"text-muted\">");
            Write(
#nullable restore
#line (153,52)-(153,84) "Pages/Performance/Index.cshtml"
                                   SharedLocalizer["WaitingProcesses"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral(@"</small>
                    </div>
                </div>
            </div>
        </div>
");
// The three card bodies queryPerfBody, indexHealthBody and waitStatsBody have their whole
// innerHTML replaced by the render functions, so the "Loading…" markup inside them is thrown away
// on the first success or error.
WriteLiteral(@"        <!-- Performance / Index / Wait summary cards (filled async) -->
        <div class=""row mb-4"">
            <div class=""col-md-4"">
                <div class=""card h-100"">
                    <div class=""card-header"">
                        <h5 class=""mb-0"">");
            Write(
#nullable restore
#line (161,43)-(161,86) "Pages/Performance/Index.cshtml"
                                   SharedLocalizer["QueryPerformanceSummary"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral(@"</h5>
                    </div>
                    <div class=""card-body"" id=""queryPerfBody"">
                        <div class=""text-center text-muted py-3"">
                            <span class=""spinner-border spinner-border-sm me-2""></span>Loading…
                        </div>
                    </div>
                </div>
            </div>
            <div class=""col-md-4"">
                <div class=""card h-100"">
                    <div class=""card-header"">
                        <h5 class=""mb-0"">");
            Write(
#nullable restore
#line (172,43)-(172,80) "Pages/Performance/Index.cshtml"
                                   SharedLocalizer["IndexHealthSummary"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral(@"</h5>
                    </div>
                    <div class=""card-body"" id=""indexHealthBody"">
                        <div class=""text-center text-muted py-3"">
                            <span class=""spinner-border spinner-border-sm me-2""></span>Loading…
                        </div>
                    </div>
                </div>
            </div>
            <div class=""col-md-4"">
                <div class=""card h-100"">
                    <div class=""card-header"">
                        <h5 class=""mb-0"">");
            Write(
#nullable restore
#line (183,43)-(183,82) "Pages/Performance/Index.cshtml"
                                   SharedLocalizer["WaitStatisticsSummary"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral(@"</h5>
                    </div>
                    <div class=""card-body"" id=""waitStatsBody"">
                        <div class=""text-center text-muted py-3"">
                            <span class=""spinner-border spinner-border-sm me-2""></span>Loading…
                        </div>
                    </div>
                </div>
            </div>
        </div>
");
// The tool buttons link to the same seven analysis paths as the header dropdown, with
// SelectedServerId HTML-encoded the same way. Adding a new analysis page means updating both
// lists.
WriteLiteral(@"        <!-- Performance Actions - Enhanced -->
        <div class=""row"">
            <div class=""col-12"">
                <div class=""card"">
                    <div class=""card-header"">
                        <h5 class=""mb-0"">");
            Write(
#nullable restore
#line (192,43)-(192,84) "Pages/Performance/Index.cshtml"
                                   SharedLocalizer["PerformanceAnalysisTools"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral("</h5>\n                    </div>\n                    <div class=\"card-body\">\n                        <div class=\"row\">\n                            <div class=\"col-md-2 mb-3\">\n                                <div class=\"d-grid\">\n                                    <a");
            // Same two-part href as the dropdown: a literal path and an encoded SelectedServerId.
            // The row repeats this for each tool.
            BeginWriteAttribute("href", " href=\"", 10538, "\"", 10606, 2);
            WriteAttributeValue("", 10545, "/performance/queries?SelectedServerId=", 10545, 38, true);
#nullable restore
#line (198,85)-(198,121) "Pages/Performance/Index.cshtml"
WriteAttributeValue("", 10583, Model.SelectedServerId, 10583, 23, false);

#line default
#line hidden
#nullable disable

            EndWriteAttribute();
WriteLiteral(" class=\"btn btn-outline-primary\">\n                                        <i class=\"fas fa-search me-2\"></i>\n                                        <div>");
            Write(
#nullable restore
#line (200,49)-(200,81) "Pages/Performance/Index.cshtml"
                                         SharedLocalizer["NavQueryAnalysis"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral("</div>\n                                        <small class=\"text-muted\">");
            Write(
#nullable restore
#line (201,69)-(201,104) "Pages/Performance/Index.cshtml"
                                             SharedLocalizer["AnalyzeSlowQueries"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral(@"</small>
                                    </a>
                                </div>
                            </div>
                            <div class=""col-md-2 mb-3"">
                                <div class=""d-grid"">
                                    <a");
            BeginWriteAttribute("href", " href=\"", 11179, "\"", 11254, 2);
            WriteAttributeValue("", 11186, "/performance/query-analysis?SelectedServerId=", 11186, 45, true);
#nullable restore
#line (207,92)-(207,128) "Pages/Performance/Index.cshtml"
WriteAttributeValue("", 11231, Model.SelectedServerId, 11231, 23, false);

#line default
#line hidden
#nullable disable

            EndWriteAttribute();
WriteLiteral(" class=\"btn btn-outline-danger\">\n                                        <i class=\"fas fa-microscope me-2\"></i>\n                                        <div>");
            Write(
#nullable restore
#line (209,49)-(209,85) "Pages/Performance/Index.cshtml"
                                         SharedLocalizer["NavDeepQueryAnalysis"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral("</div>\n                                        <small class=\"text-muted\">");
            Write(
#nullable restore
#line (210,69)-(210,112) "Pages/Performance/Index.cshtml"
                                             SharedLocalizer["ExecutionPlansOptimization"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral(@"</small>
                                    </a>
                                </div>
                            </div>
                            <div class=""col-md-2 mb-3"">
                                <div class=""d-grid"">
                                    <a");
            BeginWriteAttribute("href", " href=\"", 11842, "\"", 11908, 2);
            WriteAttributeValue("", 11849, "/performance/waits?SelectedServerId=", 11849, 36, true);
#nullable restore
#line (216,83)-(216,119) "Pages/Performance/Index.cshtml"
WriteAttributeValue("", 11885, Model.SelectedServerId, 11885, 23, false);

#line default
#line hidden
#nullable disable

            EndWriteAttribute();
WriteLiteral(" class=\"btn btn-outline-warning\">\n                                        <i class=\"fas fa-clock me-2\"></i>\n                                        <div>");
            Write(
#nullable restore
#line (218,49)-(218,79) "Pages/Performance/Index.cshtml"
                                         SharedLocalizer["NavWaitStatistics"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral("</div>\n                                        <small class=\"text-muted\">");
            Write(
#nullable restore
#line (219,69)-(219,104) "Pages/Performance/Index.cshtml"
                                             SharedLocalizer["BottleneckAnalysis"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral(@"</small>
                                    </a>
                                </div>
                            </div>
                            <div class=""col-md-2 mb-3"">
                                <div class=""d-grid"">
                                    <a");
            BeginWriteAttribute("href", " href=\"", 12481, "\"", 12557, 2);
            WriteAttributeValue("", 12488, "/performance/missing-indexes?SelectedServerId=", 12488, 46, true);
#nullable restore
#line (225,92)-(225,128) "Pages/Performance/Index.cshtml"
WriteAttributeValue("", 12534, Model.SelectedServerId, 12534, 23, false);

#line default
#line hidden
#nullable disable

            EndWriteAttribute();
WriteLiteral(" class=\"btn btn-outline-success\">\n                                        <i class=\"fas fa-search-plus me-2\"></i>\n                                        <div>");
            Write(
#nullable restore
#line (227,49)-(227,83) "Pages/Performance/Index.cshtml"
                                         SharedLocalizer["NavMissingIndexes"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral("</div>\n                                        <small class=\"text-muted\">");
            Write(
#nullable restore
#line (228,69)-(228,105) "Pages/Performance/Index.cshtml"
                                             SharedLocalizer["IndexOpportunities"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral(@"</small>
                                    </a>
                                </div>
                            </div>
                            <div class=""col-md-2 mb-3"">
                                <div class=""d-grid"">
                                    <a");
            BeginWriteAttribute("href", " href=\"", 13136, "\"", 13209, 2);
            WriteAttributeValue("", 13143, "/performance/index-health?SelectedServerId=", 13143, 43, true);
#nullable restore
#line (234,87)-(234,123) "Pages/Performance/Index.cshtml"
WriteAttributeValue("", 13186, Model.SelectedServerId, 13186, 23, false);

#line default
#line hidden
#nullable disable

            EndWriteAttribute();
WriteLiteral(" class=\"btn btn-outline-info\">\n                                        <i class=\"fas fa-database me-2\"></i>\n                                        <div>");
            Write(
#nullable restore
#line (236,49)-(236,79) "Pages/Performance/Index.cshtml"
                                         SharedLocalizer["NavIndexHealth"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral("</div>\n                                        <small class=\"text-muted\">");
            Write(
#nullable restore
#line (237,69)-(237,107) "Pages/Performance/Index.cshtml"
                                             SharedLocalizer["FragmentationUsage"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral(@"</small>
                                    </a>
                                </div>
                            </div>
                            <div class=""col-md-2 mb-3"">
                                <div class=""d-grid"">
                                    <a");
            BeginWriteAttribute("href", " href=\"", 13779, "\"", 13846, 2);
            WriteAttributeValue("", 13786, "/performance/trends?SelectedServerId=", 13786, 37, true);
#nullable restore
#line (243,78)-(243,114) "Pages/Performance/Index.cshtml"
WriteAttributeValue("", 13823, Model.SelectedServerId, 13823, 23, false);

#line default
#line hidden
#nullable disable

            EndWriteAttribute();
WriteLiteral(" class=\"btn btn-outline-secondary\">\n                                        <i class=\"fas fa-chart-line me-2\"></i>\n                                        <div>");
            Write(
#nullable restore
#line (245,49)-(245,83) "Pages/Performance/Index.cshtml"
                                         SharedLocalizer["PerformanceTrends"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral("</div>\n                                        <small class=\"text-muted\">");
            Write(
#nullable restore
#line (246,69)-(246,107) "Pages/Performance/Index.cshtml"
                                             SharedLocalizer["HistoricalAnalysis"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral(@"</small>
                                    </a>
                                </div>
                            </div>
                            <div class=""col-md-2 mb-3"">
                                <div class=""d-grid"">
                                    <a");
            BeginWriteAttribute("href", " href=\"", 14426, "\"", 14494, 2);
            WriteAttributeValue("", 14433, "/performance/history?SelectedServerId=", 14433, 38, true);
#nullable restore
#line (252,79)-(252,115) "Pages/Performance/Index.cshtml"
WriteAttributeValue("", 14471, Model.SelectedServerId, 14471, 23, false);

#line default
#line hidden
#nullable disable

            EndWriteAttribute();
WriteLiteral(" class=\"btn btn-outline-dark\">\n                                        <i class=\"fas fa-history me-2\"></i>\n                                        <div>");
            Write(
#nullable restore
#line (254,49)-(254,87) "Pages/Performance/Index.cshtml"
                                         SharedLocalizer["PerformanceHistory"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral("</div>\n                                        <small class=\"text-muted\">");
            Write(
#nullable restore
#line (255,69)-(255,103) "Pages/Performance/Index.cshtml"
                                             SharedLocalizer["LongTermTrends"]

#line default
#line hidden
#nullable disable
            );
WriteLiteral(@"</small>
                                    </a>
                                </div>
                            </div>
                        </div>
                    </div>
                </div>
            </div>
        </div>
");
#nullable restore
#line (265,9)-(266,13) "Pages/Performance/Index.cshtml"
        }

#line default
#line hidden
#nullable disable

            // The modal is written outside the server-selected branch, so it exists whether or not
            // a server is chosen. createIndexContent is filled by showCreateIndex, and the footer
            // copy button calls copyCreateIndexStatement.
            WriteLiteral("</div>\n\n<!-- CREATE INDEX Modal -->\n<div class=\"modal fade\" id=\"createIndexModal\" tabindex=\"-1\">\n    <div class=\"modal-dialog modal-lg\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\">\n                    <i class=\"fas fa-code me-2\"></i>CREATE INDEX Statement\n                </h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\"></button>\n            </div>\n            <div class=\"modal-body\">\n                <div id=\"createIndexContent\">\n                    <!-- Content will be loaded dynamically -->\n                </div>\n            </div>\n            <div class=\"modal-footer\">\n                <button type=\"button\" class=\"btn btn-secondary\" data-bs-dismiss=\"modal\">");
            Write(
#nullable restore
#line (287,93)-(287,118) "Pages/Performance/Index.cshtml"
                                                SharedLocalizer["ButtonClose"]

#line default
#line hidden
#nullable disable
            );
            WriteLiteral(@"</button>
                <button type=""button"" class=""btn btn-success"" onclick=""copyCreateIndexStatement()"">
                    <i class=""fas fa-copy me-1""></i>Copy Statement
                </button>
            </div>
        </div>
    </div>
</div>

");
            // Registers the "Scripts" section instead of writing the script block inline. The
            // lambda runs when the section is rendered, so the script lands wherever the
            // surrounding page shell renders that section.
            DefineSection("Scripts", async() => {
// refreshData re-runs loadDashboardSections with the picker's current value. The button is
// re-enabled after a fixed 800 ms, whether or not the fetches have finished, and with no value
// selected only the button feedback happens.
WriteLiteral(@"
    <script>
        // Refresh re-loads only the JSON sections — visible feedback on the button,
        // but no full page reload (which used to throw away the whole layout).
        function refreshData() {
            const refreshButton = document.getElementById('refreshButton');
            const originalHtml = refreshButton.innerHTML;
            refreshButton.innerHTML = '<i class=""fas fa-spinner fa-spin me-1""></i>Refreshing...';
            refreshButton.disabled = true;

            const serverSelect = document.getElementById('serverSelect');
            const selectedValue = serverSelect ? serverSelect.value : '';
            if (selectedValue) {
                loadDashboardSections(selectedValue);
            }

            setTimeout(() => {
                refreshButton.innerHTML = originalHtml;
                refreshButton.disabled = false;
            }, 800);
        }

        // Direct navigation on server-select change — avoids the previous form-submit
        // pattern that lost the");
// navigateToServer builds /performance?SelectedServerId= with the value URL-encoded, or plain
// /performance when the value is empty, and then assigns location.href. The page is reloaded with
// a new query string; nothing is posted.
WriteLiteral(@" SelectedServerId in some setups. Encodes the value to
        // be safe with whatever id format the server uses (GUIDs, slugs, …).
        function navigateToServer(selectElement) {
            const value = selectElement.value;
            const target = value
                ? '/performance?SelectedServerId=' + encodeURIComponent(value)
                : '/performance';
            showLoadingState();
            window.location.href = target;
        }

        function showLoadingState() {
            // Disable server select during loading
            const serverSelect = document.getElementById('serverSelect');
            if (serverSelect) {
                serverSelect.disabled = true;
            }

            // Show loading overlay
            const loadingOverlay = `
                <div id=""loadingOverlay"" class=""position-fixed w-100 h-100 d-flex align-items-center justify-content-center""
                     style=""top: 0; left: 0; background: rgba(255,255,255,0.8); z-index: 9999;"">
         ");
// showLoadingState removes any earlier overlay before inserting a new one, so repeated changes to
// the picker leave exactly one element with the id loadingOverlay.
WriteLiteral(@"           <div class=""text-center"">
                        <div class=""spinner-border text-primary mb-3"" style=""width: 3rem; height: 3rem;""></div>
                        <h5>Loading server data...</h5>
                        <p class=""text-muted"">Please wait while we retrieve the performance metrics.</p>
                    </div>
                </div>
            `;

            // Remove existing overlay
            const existingOverlay = document.getElementById('loadingOverlay');
            if (existingOverlay) {
                existingOverlay.remove();
            }

            // Add new overlay
            document.body.insertAdjacentHTML('beforeend', loadingOverlay);
        }

        // Wire up the server-change handler, clear any stuck loading overlay, and kick
        // off the three parallel data fetches that populate the dashboard sections.
        document.addEventListener('DOMContentLoaded', function() {
            const loadingOverlay = document.getElementById('loadingOverlay');
   ");
// The handler clears any leftover overlay, re-enables the picker and attaches the change listener.
// It then reads the server id from the serialized model value, which is an empty string when
// SelectedServerId is null.
WriteLiteral("         if (loadingOverlay) loadingOverlay.remove();\n\n            const serverSelect = document.getElementById('serverSelect');\n            if (serverSelect) {\n                serverSelect.disabled = false;\n                serverSelect.addEventListener('change', function() { navigateToServer(this); });\n            }\n\n            const serverId = ");
            // Json.Serialize writes the id as a JSON string literal, so the script gets a quoted,
            // escaped string. An empty id is falsy, which skips loadDashboardSections.
            Write(Json.Serialize(Model.SelectedServerId ?? string.Empty));
            // loadDashboardSections starts exactly two requests: Metrics and IndexHealth. The
            // Metrics response feeds three sections (the metric cards, query performance and wait
            // stats), so one failed Metrics call marks all three as failed.
            WriteLiteral(@";
            if (serverId) {
                loadDashboardSections(serverId);
            }
        });

        function loadDashboardSections(serverId) {
            // Fire in parallel; each updates its own section as soon as it returns.
            // No await/Promise.all — slow ones don't hold up fast ones.
            loadMetrics(serverId);
            loadIndexHealth(serverId);
        }

        async function loadMetrics(serverId) {
            try {
                const data = await fetchJson('/performance?handler=Metrics&selectedServerId=' + encodeURIComponent(serverId));
                renderMetrics(data);
                renderQueryPerf(data);
                renderWaitStats(data.waitStats || []);
            } catch (e) {
                // Each card has its own spinner — replace them with an inline error
                // box so the section that failed is obvious without needing a
                // global ""loading"" banner.
                showSectionError(['cpuValue', 'memoryValue', 'conn");
// In loadIndexHealth, any error message matching the regex (the word timeout or either of the two
// other listed words, in any letter case) gets the longer warning box. Every other message goes
// through errorBlock.
WriteLiteral(@"ectionsValue', 'blockedValue'], e.message);
                document.getElementById('queryPerfBody').innerHTML = errorBlock(e.message);
                document.getElementById('waitStatsBody').innerHTML = errorBlock(e.message);
            }
        }

        async function loadIndexHealth(serverId) {
            try {
                const data = await fetchJson('/performance?handler=IndexHealth&selectedServerId=' + encodeURIComponent(serverId));
                renderIndexHealth(data, serverId);
            } catch (e) {
                // Index health iterates over every user database — on big NAV/ERP
                // boxes the first cold call can run several minutes. Detect the
                // typical SQL timeout error and explain it instead of just dumping
                // the raw message.
                const msg = String(e.message || '');
                const isTimeout = /timeout|Zeitlimit|Ausführungstimeout/i.test(msg);
                document.getElementById('indexHealthBody').innerHTML = i");
// fetchJson turns a non-2xx status into an Error such as "HTTP 500". A 2xx body that has an error
// property is also thrown, so callers only see successful data in their try block.
WriteLiteral(@"sTimeout
                    ? `<div class=""alert alert-warning small m-3 mb-0"">
                           <i class=""fas fa-clock me-1""></i>
                           Index Health Summary took longer than the SQL command timeout on this server.
                           This is expected on the first call against a large database — the result is
                           cached for 5 minutes once it completes. Click <em>Refresh</em> in a moment to retry.
                       </div>`
                    : errorBlock(msg);
            }
        }

        async function fetchJson(url) {
            const r = await fetch(url, { headers: { 'Accept': 'application/json' } });
            if (!r.ok) throw new Error('HTTP ' + r.status);
            const data = await r.json();
            if (data && data.error) throw new Error(data.error);
            return data;
        }

        function renderMetrics(data) {
            // CPU
            const cpu = Number(data.cpuPercent) || 0;
            const cpuEl = ");
// Number(...) || 0 turns missing or non-numeric values into 0. The CPU bar width is capped at 100
// while the text is not. For example, 104.3 shows "104.3%" with a full red bar, since 104.3 is at
// or above the 90 threshold.
WriteLiteral(@"document.getElementById('cpuValue');
            const cpuBar = document.getElementById('cpuBar');
            cpuEl.textContent = cpu.toFixed(1) + '%';
            cpuEl.className = metricClass(cpu, 80, 90) + ' fw-bold';
            cpuBar.style.width = Math.min(cpu, 100) + '%';
            cpuBar.className = 'progress-bar ' + progressBarClass(cpu, 80, 90);

            // Memory
            const memMB = Number(data.memoryMB) || 0;
            const memEl = document.getElementById('memoryValue');
            const memDetail = document.getElementById('memoryDetail');
            if (memMB > 0) {
                memEl.textContent = (memMB / 1024).toFixed(1) + ' GB';
                memEl.className = 'text-info';
                memDetail.textContent = memMB.toLocaleString() + ' MB used';
            } else {
                memEl.textContent = 'N/A';
                memEl.className = 'text-muted';
                memDetail.textContent = 'Memory data unavailable';
            }

            // Connections
    ");
// Connections use the same inclusive thresholds as CPU, but with 300 and 500: 300 turns warning
// and 500 turns danger. Any blocked process above 0 turns the whole blocked card red; exactly 0
// turns it green.
WriteLiteral(@"        const conns = Number(data.connections) || 0;
            const connEl = document.getElementById('connectionsValue');
            connEl.textContent = conns.toLocaleString();
            connEl.className = metricClass(conns, 300, 500) + ' fw-bold';

            // Blocked
            const blocked = Number(data.blockedProcesses) || 0;
            const blockedCard = document.getElementById('blockedCard');
            const blockedTitle = document.getElementById('blockedTitle');
            const blockedEl = document.getElementById('blockedValue');
            blockedEl.textContent = blocked.toLocaleString();
            if (blocked > 0) {
                blockedCard.className = 'card border-danger';
                blockedTitle.className = 'card-title text-danger';
                blockedEl.className = 'text-danger fw-bold';
            } else {
                blockedCard.className = 'card border-success';
                blockedTitle.className = 'card-title text-success';
                blockedEl.cl");
// renderQueryPerf uses strict comparisons for duration: 1000 ms shows warning and 1000.1 shows
// danger. The slow and high-CPU counts are inserted into the HTML as numbers and are never
// escaped, since Number(...) || 0 always yields a number.
WriteLiteral(@"assName = 'text-success fw-bold';
            }
        }

        function renderQueryPerf(data) {
            const slow = Number(data.slowQueriesCount) || 0;
            const highCpu = Number(data.highCpuQueries) || 0;
            const avgDur = Number(data.avgQueryDurationMs) || 0;
            const serverId = ");
            // The link's server id comes from the model serialized at page render, not from the
            // argument of loadMetrics. Both come from the same query parameter, because changing
            // the picker reloads the page.
            Write(Json.Serialize(Model.SelectedServerId ?? string.Empty));
            WriteLiteral(@";

            const durClass = avgDur > 1000 ? 'text-danger fw-bold'
                : avgDur > 500 ? 'text-warning fw-bold' : 'text-success';

            document.getElementById('queryPerfBody').innerHTML = `
                <div class=""row"">
                    <div class=""col-6 text-center"">
                        <h4 class=""text-primary"">${slow}</h4>
                        <small class=""text-muted"">Slow Queries</small>
                    </div>
                    <div class=""col-6 text-center"">
                        <h4 class=""text-warning"">${highCpu}</h4>
                        <small class=""text-muted"">High CPU</small>
                    </div>
                </div>
                <hr>
                <div class=""text-center"">
                    <p class=""mb-1"">Average Query Duration</p>
                    <h5 class=""${durClass}"">${avgDur.toFixed(1)} ms</h5>
                </div>
                <div class=""mt-3"">
                    <a href=""/performance/queries?SelectedServerId=${encod");
// Score thresholds are inclusive: 80 and above is green, 60 up to 79.9 is amber, and anything
// lower is red. Because Number(...) || 0 turns a missing score into 0, a missing score shows as a
// red 0.
WriteLiteral(@"eURIComponent(serverId)}"" class=""btn btn-primary btn-sm w-100"">
                        <i class=""fas fa-search me-1""></i>Analyze Queries
                    </a>
                </div>
            `;
        }

        function renderIndexHealth(data, serverId) {
            const total = Number(data.totalIndexes) || 0;
            const score = Number(data.healthScore) || 0;
            const unused = Number(data.unusedIndexes) || 0;
            const missing = Number(data.missingIndexes) || 0;
            const disabled = Number(data.disabledIndexes) || 0;

            const scoreClass = score >= 80 ? 'text-success' : score >= 60 ? 'text-warning' : 'text-danger';

            document.getElementById('indexHealthBody').innerHTML = `
                <div class=""row"">
                    <div class=""col-6 text-center"">
                        <h4 class=""text-info"">${total.toLocaleString()}</h4>
                        <small class=""text-muted"">Total Indexes</small>
                    </div>
                 ");
WriteLiteral(@"   <div class=""col-6 text-center"">
                        <h4 class=""${scoreClass}"">${score}</h4>
                        <small class=""text-muted"">Health Score</small>
                    </div>
                </div>
                <hr>
                <div class=""row"">
                    <div class=""col-4 text-center"">
                        <small class=""text-warning d-block"">${unused.toLocaleString()}</small>
                        <small class=""text-muted"">Unused</small>
                    </div>
                    <div class=""col-4 text-center"">
                        <small class=""text-primary d-block"">${missing.toLocaleString()}</small>
                        <small class=""text-muted"">Missing</small>
                    </div>
                    <div class=""col-4 text-center"">
                        <small class=""text-danger d-block"">${disabled.toLocaleString()}</small>
                        <small class=""text-muted"">Disabled</small>
                    </div>
                </div>
    ");
// The detail link uses the serverId passed in from loadIndexHealth, encoded with
// encodeURIComponent, so this card needs no model value in the script.
WriteLiteral(@"            <div class=""mt-3"">
                    <a href=""/performance/index-health?SelectedServerId=${encodeURIComponent(serverId)}"" class=""btn btn-info btn-sm w-100"">
                        <i class=""fas fa-database me-1""></i>View Index Health
                    </a>
                </div>
                <small class=""text-muted d-block text-center mt-2"">
                    Fragmentation is shown per database on the detail page.
                </small>
            `;
        }

        function renderWaitStats(waits) {
            const serverId = ");
            Write(Json.Serialize(Model.SelectedServerId ?? string.Empty));
            // An empty or missing waits array renders the "No significant waits" text with the
            // detail link and returns early. Otherwise waitType is escaped, while the times and
            // task counts go through Number, so a non-numeric value prints "NaN".
            WriteLiteral(@";
            if (!waits || waits.length === 0) {
                document.getElementById('waitStatsBody').innerHTML = `
                    <p class=""text-center text-muted mb-3"">No significant waits detected</p>
                    <div class=""mt-3"">
                        <a href=""/performance/waits?SelectedServerId=${encodeURIComponent(serverId)}"" class=""btn btn-warning btn-sm w-100"">
                            <i class=""fas fa-clock me-1""></i>View Wait Details
                        </a>
                    </div>`;
                return;
            }
            const rows = waits.map(w => `
                <tr>
                    <td>${escapeHtml(w.waitType)}</td>
                    <td>${Number(w.waitTimeMs).toLocaleString()} ms</td>
                    <td>${Number(w.waitingTasks).toLocaleString()}</td>
                </tr>`).join('');
            document.getElementById('waitStatsBody').innerHTML = `
                <div class=""table-responsive"">
                    <table class=""table tabl");
// metricClass and progressBarClass use inclusive thresholds in critical-then-warning order, which
// matters only if the thresholds are passed in the wrong order. With 80/90 they return danger at
// 90, warning at 80, and success below 80.
WriteLiteral(@"e-sm"">
                        <thead><tr><th>Wait Type</th><th>Wait Time</th><th>Tasks</th></tr></thead>
                        <tbody>${rows}</tbody>
                    </table>
                </div>
                <div class=""mt-3"">
                    <a href=""/performance/waits?SelectedServerId=${encodeURIComponent(serverId)}"" class=""btn btn-warning btn-sm w-100"">
                        <i class=""fas fa-clock me-1""></i>View Wait Details
                    </a>
                </div>`;
        }

        // -- helpers --

        function metricClass(value, warning, critical) {
            if (value >= critical) return 'text-danger';
            if (value >= warning) return 'text-warning';
            return 'text-success';
        }
        function progressBarClass(value, warning, critical) {
            if (value >= critical) return 'bg-danger';
            if (value >= warning) return 'bg-warning';
            return 'bg-success';
        }
        function errorBlock(msg) {
            return '");
// The ampersand is replaced first; doing it later would turn the entities made by the other
// replacements into &amp;lt; and similar. showSectionError keeps the full message in the title
// attribute for hovering and shows only a dash. Null and undefined give an empty string.
WriteLiteral(@"<div class=""alert alert-warning small mb-0""><i class=""fas fa-exclamation-triangle me-1""></i>' + escapeHtml(msg) + '</div>';
        }
        function showSectionError(ids, msg) {
            ids.forEach(id => {
                const el = document.getElementById(id);
                if (el) { el.textContent = '—'; el.className = 'text-muted'; el.title = msg; }
            });
        }
        function escapeHtml(value) {
            if (value === null || value === undefined) return '';
            return String(value)
                .replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;')
                .replace(/""/g, '&quot;').replace(/'/g, '&#39;');
        }

        // Auto-refresh re-pulls only the JSON sections — no full page reload, so the
        // user doesn't watch the whole layout flash.
        function performAutoRefresh() {
            if (document.visibilityState !== 'visible') return;
            const serverSelect = document.getElementById('serverSelect');
            const sel");
// The interval is 60000 ms, or once a minute. A hidden tab or an empty picker skips that tick
// rather than queuing it, and the timer starts when the script runs, whether or not a server is
// selected.
WriteLiteral(@"ectedValue = serverSelect ? serverSelect.value : '';
            if (!selectedValue) return;
            loadDashboardSections(selectedValue);
        }

        setInterval(performAutoRefresh, 60000);

        // Handle browser back/forward buttons
        window.addEventListener('pageshow', function(event) {
            if (event.persisted) {
                // Page was loaded from cache, ensure loading state is cleared
                const loadingOverlay = document.getElementById('loadingOverlay');
                if (loadingOverlay) {
                    loadingOverlay.remove();
                }

                const serverSelect = document.getElementById('serverSelect');
                if (serverSelect) {
                    serverSelect.disabled = false;
                }
            }
        });

        // Show CREATE INDEX statement (existing function - keeping it)
        function showCreateIndex(database, schema, table, equalityColumns, inequalityColumns, includedColumns) {
            let ind");
// The index name is IX_, the table name, _Missing_, and then today's local date as a four-digit
// year and two-digit month and day, so month 3 becomes "03". Equality columns come before
// inequality columns in the key list, and if both are empty the key list is empty parentheses.
WriteLiteral(@"exName = `IX_${table}_Missing_${new Date().getFullYear()}${(new Date().getMonth() + 1).toString().padStart(2, '0')}${new Date().getDate().toString().padStart(2, '0')}`;

            let keyColumns = [];
            if (equalityColumns) keyColumns.push(equalityColumns);
            if (inequalityColumns) keyColumns.push(inequalityColumns);

            let statement = `CREATE NONCLUSTERED INDEX [${indexName}]\nON [${database}].[${schema}].[${table}]\n(${keyColumns.join(', ')})`;

            if (includedColumns) {
                statement += `\nINCLUDE (${includedColumns})`;
            }

            statement += `\nWITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF,\n      DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON);`;

            document.getElementById('createIndexContent').innerHTML = `
                <h6>Suggested CREATE INDEX Statement:</h6>
                <pre class=""bg-light p-3 border"" id=""indexStatement""><code>${statement}</code></pre>
 ");
// The statement is placed inside a pre element with the id indexStatement, which is what
// copyCreateIndexStatement reads. A new bootstrap.Modal is created on each call to open the
// dialog.
WriteLiteral(@"               <div class=""alert alert-warning"">
                    <i class=""fas fa-exclamation-triangle me-2""></i>
                    <strong>Important:</strong> Test this index in a development environment before implementing in production.
                </div>
            `;

            new bootstrap.Modal(document.getElementById('createIndexModal')).show();
        }

        // Copy CREATE INDEX statement (existing function - keeping it)
        function copyCreateIndexStatement() {
            const statement = document.getElementById('indexStatement');
            if (statement) {
                const text = statement.textContent;
                const button = event.target.closest('button');
                navigator.clipboard.writeText(text).then(() => {
                    // Show success feedback
                    const originalText = button.innerHTML;
                    button.innerHTML = '<i class=""fas fa-check me-1""></i>Copied!';
                    button.classList.remove('btn-suc");
// The bare event in copyCreateIndexStatement is the click from the inline onclick handler, read
// through the browser's global event, so calling the function from anywhere else leaves button
// undefined. The "Copied!" label reverts after 2000 ms, and a failed clipboard write is logged and
// shown in an alert.
WriteLiteral(@"cess');
                    button.classList.add('btn-success');

                    setTimeout(() => {
                        button.innerHTML = originalText;
                    }, 2000);
                }).catch(err => {
                    console.error('Failed to copy text: ', err);
                    alert('Failed to copy CREATE INDEX statement to clipboard.');
                });
            }
        }
    </script>
");
            }
            );
            // Closes the page output with a final newline after the section has been registered.
            WriteLiteral("\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Injected properties are assigned after construction, before ExecuteAsync runs. default!
        /// only satisfies nullable analysis until then, and any use during construction would see
        /// null.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.Extensions.Localization.IStringLocalizer<SqlServerHealthMonitor.Resources.SharedResource> SharedLocalizer { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        /// <summary>
        /// Json provides the Serialize calls that embed SelectedServerId in the script as a string
        /// literal.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<PerformanceIndexModel> Html { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// The cast assumes the page's view data is typed for PerformanceIndexModel. If PageContext
        /// is null, ViewData is null and Model throws on access.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<PerformanceIndexModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<PerformanceIndexModel>)PageContext?.ViewData;
        public PerformanceIndexModel Model => ViewData.Model;

        #line 297 "Pages/Performance/Index.cshtml"
  
    // Performance-specific helper methods
    private static string GetMetricClass(double value, double warning, double critical)
    {
        // Both thresholds are inclusive: GetMetricClass(85, 80, 90) returns "text-warning fw-bold"
        // and GetMetricClass(90, 80, 90) returns "text-danger fw-bold". Critical is checked first,
        // so it must be the larger threshold.
        if (value >= critical) return "text-danger fw-bold";
        if (value >= warning) return "text-warning fw-bold";
        return "text-success";
    }

    /// <summary>
    /// Same inclusive rule as GetMetricClass, but returning background classes for a progress bar:
    /// 79.9 with thresholds 80 and 90 gives "bg-success".
    /// </summary>
    private static string GetProgressBarClass(double value, double warning, double critical)
    {
        if (value >= critical) return "bg-danger";
        if (value >= warning) return "bg-warning";
        return "bg-success";
    }

    /// <summary>
    /// Comparisons are strict, so exactly 500 stays "text-success" and exactly 1000 is
    /// "text-warning fw-bold". This matches the durClass rule in the client-side renderQueryPerf.
    /// </summary>
    private static string GetDurationClass(double duration)
    {
        if (duration > 1000) return "text-danger fw-bold";
        if (duration > 500) return "text-warning fw-bold";
        return "text-success";
    }

    /// <summary>
    /// Strict comparisons again: 50000 gives warning and 50000.5 gives danger. The fallback is
    /// "text-primary" rather than a success color.
    /// </summary>
    private static string GetImpactClass(double impactScore)
    {
        if (impactScore > 50000) return "text-danger fw-bold";
        if (impactScore > 10000) return "text-warning fw-bold";
        return "text-primary";
    }

    /// <summary>
    /// The match is exact and case-sensitive: "rebuild" or a null type falls through to "bg-light
    /// text-dark".
    /// </summary>
    private static string GetMaintenanceTypeBadge(string maintenanceType)
    {
        return maintenanceType switch
        {
            "REBUILD" => "bg-primary",
            "REORGANIZE" => "bg-info text-dark",
            "UPDATE_STATISTICS" => "bg-secondary",
            _ => "bg-light text-dark"
        };
    }

    /// <summary>
    /// Only the three uppercase status strings get colored badges. Any other value, including null
    /// or lowercase "success", gets "bg-secondary".
    /// </summary>
    private static string GetMaintenanceStatusBadge(string status)
    {
        return status switch
        {
            "SUCCESS" => "bg-success",
            "FAILED" => "bg-danger",
            "CANCELLED" => "bg-warning text-dark",
            _ => "bg-secondary"
        };
    }

#line default
#line hidden
#nullable disable
    }
}
#pragma warning restore 1591
