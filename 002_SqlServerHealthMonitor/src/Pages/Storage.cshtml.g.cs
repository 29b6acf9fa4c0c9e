#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(global::SqlServerHealthMonitor.Pages.Pages_Storage), @"mvc.1.0.razor-page", @"/Pages/Storage.cshtml")]

namespace SqlServerHealthMonitor.Pages
{
    #line default
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::Microsoft.Extensions.Localization;
    using SqlServerHealthMonitor;
    using SqlServerHealthMonitor.Resources;
#line hidden
#nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Storage.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Pages_Storage : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        #line hidden
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_HelpButton", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "get", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("d-flex gap-2"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 1 "Pages/Storage.cshtml"
  
    ViewData["Title"] = SharedLocalizer["NavStorage"];

#line default
#line hidden
#nullable disable
            WriteLiteral("\n<div class=\"container-fluid\">\n    <div class=\"d-flex justify-content-between align-items-center mb-4\">\n        <h2><i class=\"fas fa-hdd text-primary me-2\"></i>");
#nullable restore
#line 6 "Pages/Storage.cshtml"
                                                   Write(SharedLocalizer["NavStorage"]);

#line default
#line hidden
#nullable disable
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "e9801597bf823c1bc5f0ed23e762043bc2fb89acb5b4d803a9021bde6981a1df5318", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = "concepts-storage";
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("</h2>\n        ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "e9801597bf823c1bc5f0ed23e762043bc2fb89acb5b4d803a9021bde6981a1df7133", async() => {
                WriteLiteral("\n            <select name=\"serverId\" class=\"form-select form-select-sm\" onchange=\"this.form.submit()\" style=\"width: 250px;\">\n");
#nullable restore
#line 11 "Pages/Storage.cshtml"
                 foreach (var server in Model.Servers)
                {

#line default
#line hidden
#nullable disable
                WriteLiteral("                    ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "e9801597bf823c1bc5f0ed23e762043bc2fb89acb5b4d803a9021bde6981a1df7768", async() => {
#nullable restore
#line 13 "Pages/Storage.cshtml"
                                                                                                                Write(server.Name);

#line default
#line hidden
#nullable disable
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                BeginWriteTagHelperAttribute();
#nullable restore
#line 13 "Pages/Storage.cshtml"
                              WriteLiteral(server.Id);

#line default
#line hidden
#nullable disable
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
#nullable restore
#line 13 "Pages/Storage.cshtml"
AddHtmlAttributeValue("", 816, server.Id == Model.SelectedServerId, 816, 38, false);

#line default
#line hidden
#nullable disable
                EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\n");
#nullable restore
#line 14 "Pages/Storage.cshtml"
                }

#line default
#line hidden
#nullable disable
                WriteLiteral("            </select>\n        ");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_2);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n    </div>\n\n");
#nullable restore
#line 19 "Pages/Storage.cshtml"
     if (!string.IsNullOrEmpty(Model.ErrorMessage))
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"alert alert-danger\"><i class=\"fas fa-exclamation-circle me-2\"></i>");
#nullable restore
#line 21 "Pages/Storage.cshtml"
                                                                                                  Write(Model.ErrorMessage);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
#line 22 "Pages/Storage.cshtml"
    }

#line default
#line hidden
#nullable disable
            WriteLiteral("    <div class=\"card mb-4\">\n        <div class=\"card-header d-flex justify-content-between align-items-center\">\n            <span><i class=\"fas fa-server me-2\"></i>");
#nullable restore
#line 25 "Pages/Storage.cshtml"
                                               Write(SharedLocalizer["OsMetricsTitle"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n");
#nullable restore
#line 26 "Pages/Storage.cshtml"
             if (Model.OsMetrics != null)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <small class=\"text-muted\">\n                    ");
#nullable restore
#line 28 "Pages/Storage.cshtml"
               Write(Model.OsMetrics.HostName);

#line default
#line hidden
#nullable disable
            WriteLiteral(" —\n                    ");
#nullable restore
#line 29 "Pages/Storage.cshtml"
               Write(string.Format(SharedLocalizer["OsMetricsAsOf"].Value, Model.OsMetrics.Timestamp.ToString("yyyy-MM-dd HH:mm:ss") + " UTC"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                </small>\n");
#nullable restore
#line 31 "Pages/Storage.cshtml"
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("        </div>\n        <div class=\"card-body\">\n");
#nullable restore
#line 34 "Pages/Storage.cshtml"
             if (Model.OsMetrics == null)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <div class=\"text-muted small\"><i class=\"fas fa-info-circle me-1\"></i>");
#nullable restore
#line 36 "Pages/Storage.cshtml"
                                                                                    Write(SharedLocalizer["OsMetricsNone"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
#line 37 "Pages/Storage.cshtml"
            }
            else
            {

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                <div class=""row mb-3"">
                    <div class=""col-md-4"">
                        <div class=""small text-muted"">");
#nullable restore
#line 41 "Pages/Storage.cshtml"
                                               Write(SharedLocalizer["OsCpuLabel"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n                        <div class=\"h5 mb-0\">");
#nullable restore
#line 42 "Pages/Storage.cshtml"
                                       Write(Model.OsMetrics.CpuUsagePercent.ToString("F1"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" %</div>\n                    </div>\n                    <div class=\"col-md-8\">\n                        <div class=\"small text-muted\">");
#nullable restore
#line 45 "Pages/Storage.cshtml"
                                               Write(SharedLocalizer["OsMemoryLabel"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n                        <div class=\"h5 mb-0\">\n                            ");
#nullable restore
#line 47 "Pages/Storage.cshtml"
                       Write(Model.OsMetrics.MemoryUsedPercent.ToString("F1"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" %\n                            <small class=\"text-muted\">\n                                (");
#nullable restore
#line 49 "Pages/Storage.cshtml"
                           Write(((Model.OsMetrics.MemoryTotalMB - Model.OsMetrics.MemoryFreeMB) / 1024.0).ToString("F1"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" /\n                                ");
#nullable restore
#line 50 "Pages/Storage.cshtml"
                           Write((Model.OsMetrics.MemoryTotalMB / 1024.0).ToString("F1"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" GB)\n                            </small>\n                        </div>\n                    </div>\n                </div>\n");
#nullable restore
#line 55 "Pages/Storage.cshtml"
                if (Model.OsMetrics.Volumes.Any())
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <div class=\"small text-muted mb-1\">");
#nullable restore
#line 57 "Pages/Storage.cshtml"
                                               Write(SharedLocalizer["OsVolumesLabel"]);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</div>
                    <div class=""table-responsive"">
                        <table class=""table table-sm mb-0"">
                            <thead class=""table-light"">
                                <tr>
                                    <th>");
#nullable restore
#line 61 "Pages/Storage.cshtml"
                                   Write(SharedLocalizer["OsVolumeLabel"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                    <th>");
#nullable restore
#line 62 "Pages/Storage.cshtml"
                                   Write(SharedLocalizer["OsVolumeFreeLabel"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                    <th>");
#nullable restore
#line 63 "Pages/Storage.cshtml"
                                   Write(SharedLocalizer["OsVolumeQueueLabel"]);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</th>
                                </tr>
                            </thead>
                            <tbody>
");
#nullable restore
#line 66 "Pages/Storage.cshtml"
                                 foreach (var v in Model.OsMetrics.Volumes.OrderBy(v => v.FreePercent))
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <tr");
            BeginWriteAttribute("class", " class=\"", 4006, "\"", 4106, 1);
#nullable restore
#line 68 "Pages/Storage.cshtml"
WriteAttributeValue("", 4014, v.FreePercent < 10 ? "table-danger" : v.FreePercent < 20 ? "table-warning" : "", 4014, 92, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n                                        <td>");
#nullable restore
#line 69 "Pages/Storage.cshtml"
                                       Write(v.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                        <td>\n                                            ");
#nullable restore
#line 71 "Pages/Storage.cshtml"
                                       Write(v.FreePercent.ToString("F1"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" %\n                                            <small class=\"text-muted\">(");
#nullable restore
#line 72 "Pages/Storage.cshtml"
                                                                   Write(v.FreeGB.ToString("F1"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" / ");
#nullable restore
#line 72 "Pages/Storage.cshtml"
                                                                                   Write(v.TotalGB.ToString("F1"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" GB)</small>\n                                        </td>\n                                        <td>\n");
#nullable restore
#line 74 "Pages/Storage.cshtml"
                                             if (v.AvgDiskQueueLength != null)
                                            {
                                                

#line default
#line hidden
#nullable disable
#nullable restore
#line 76 "Pages/Storage.cshtml"
                                           Write(v.AvgDiskQueueLength.Value.ToString("F2"));

#line default
#line hidden
#nullable disable
#nullable restore
#line 76 "Pages/Storage.cshtml"
                                                                                

#line default
#line hidden
#nullable disable
#nullable restore
#line 76 "Pages/Storage.cshtml"
                                                            
                                            }
                                            else
                                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                <span class=\"text-muted\">");
#nullable restore
#line 80 "Pages/Storage.cshtml"
                                                                    Write(SharedLocalizer["OsQueueUnknown"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n");
#nullable restore
#line 81 "Pages/Storage.cshtml"
                                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        </td>\n                                    </tr>\n");
#nullable restore
#line 84 "Pages/Storage.cshtml"
                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("                            </tbody>\n                        </table>\n                    </div>\n");
#nullable restore
#line 88 "Pages/Storage.cshtml"
                }
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("        </div>\n    </div>\n\n");
#nullable restore
#line 93 "Pages/Storage.cshtml"
     if (Model.StorageFiles.Any())
    {
        var totalSize = Model.StorageFiles.Sum(f => f.SizeMB);
        var totalUsed = Model.StorageFiles.Sum(f => f.UsedMB);
        var dbCount = Model.StorageFiles.Select(f => f.DatabaseName).Distinct().Count();
        var criticalCount = Model.StorageFiles.Count(f => f.FreeSpacePercent < 15);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"        <div class=""row mb-4"">
            <div class=""col-md-3"">
                <div class=""card text-white bg-primary"">
                    <div class=""card-body text-center"">
                        <h5>");
#nullable restore
#line 99 "Pages/Storage.cshtml"
                       Write(dbCount);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h5>\n                        <small>");
#nullable restore
#line 100 "Pages/Storage.cshtml"
                          Write(SharedLocalizer["Datenbanken"]);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</small>
                    </div>
                </div>
            </div>
            <div class=""col-md-3"">
                <div class=""card text-white bg-info"">
                    <div class=""card-body text-center"">
                        <h5>");
#nullable restore
#line 106 "Pages/Storage.cshtml"
                       Write((totalSize / 1024.0).ToString("F1"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" GB</h5>\n                        <small>");
#nullable restore
#line 107 "Pages/Storage.cshtml"
                          Write(SharedLocalizer["Gesamtgröße"]);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</small>
                    </div>
                </div>
            </div>
            <div class=""col-md-3"">
                <div class=""card text-white bg-success"">
                    <div class=""card-body text-center"">
                        <h5>");
#nullable restore
#line 113 "Pages/Storage.cshtml"
                       Write((totalUsed / 1024.0).ToString("F1"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" GB</h5>\n                        <small>");
#nullable restore
#line 114 "Pages/Storage.cshtml"
                          Write(SharedLocalizer["Verwendet"]);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</small>
                    </div>
                </div>
            </div>
            <div class=""col-md-3"">
                <div");
            BeginWriteAttribute("class", " class=\"", 6856, "\"", 6929, 3);
            WriteAttributeValue("", 6864, "card", 6864, 4, true);
            WriteAttributeValue(" ", 6868, "text-white", 6869, 11, true);
#nullable restore
#line 120 "Pages/Storage.cshtml"
WriteAttributeValue(" ", 6879, criticalCount > 0 ? "bg-danger" : "bg-success", 6880, 49, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n                    <div class=\"card-body text-center\">\n                        <h5>");
#nullable restore
#line 122 "Pages/Storage.cshtml"
                       Write(criticalCount);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h5>\n                        <small>");
#nullable restore
#line 123 "Pages/Storage.cshtml"
                          Write(SharedLocalizer["KritischeDateienLt15Frei"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</small>\n                    </div>\n                </div>\n            </div>\n        </div>\n");
#nullable restore
#line 127 "Pages/Storage.cshtml"
        foreach (var db in Model.StorageFiles.GroupBy(f => f.DatabaseName).OrderBy(g => g.Key))
        {
            var dbSize = db.Sum(f => f.SizeMB);
            var dbUsed = db.Sum(f => f.UsedMB);
            var hasCritical = db.Any(f => f.FreeSpacePercent < 15);

#line default
#line hidden
#nullable disable
            WriteLiteral("            <div");
            BeginWriteAttribute("class", " class=\"", 7546, "\"", 7601, 3);
            WriteAttributeValue("", 7554, "card", 7554, 4, true);
            WriteAttributeValue(" ", 7558, "mb-3", 7559, 5, true);
#nullable restore
#line 132 "Pages/Storage.cshtml"
WriteAttributeValue(" ", 7563, hasCritical ? "border-danger" : "", 7564, 37, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n                <div");
            BeginWriteAttribute("class", " class=\"", 7624, "\"", 7719, 4);
            WriteAttributeValue("", 7632, "card-header", 7632, 11, true);
            WriteAttributeValue(" ", 7643, "d-flex", 7644, 7, true);
            WriteAttributeValue(" ", 7650, "justify-content-between", 7651, 24, true);
#nullable restore
#line 132 "Pages/Storage.cshtml"
WriteAttributeValue(" ", 7674, hasCritical ? "bg-danger text-white" : "", 7675, 44, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n                    <span><i class=\"fas fa-database me-2\"></i><strong>");
#nullable restore
#line 133 "Pages/Storage.cshtml"
                                                                                    Write(db.Key);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></span>\n                    <span>");
#nullable restore
#line 134 "Pages/Storage.cshtml"
                      Write((dbSize / 1024.0).ToString("F1"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" GB / ");
#nullable restore
#line 134 "Pages/Storage.cshtml"
                                                          Write((dbUsed / 1024.0).ToString("F1"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" GB verwendet</span>\n                </div>\n                <div class=\"card-body p-0\">\n                    <table class=\"table table-sm table-striped mb-0\">\n                        <thead class=\"table-dark\">\n                            <tr>\n                                <th>");
#nullable restore
#line 139 "Pages/Storage.cshtml"
                               Write(SharedLocalizer["Dateiname"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 140 "Pages/Storage.cshtml"
                               Write(SharedLocalizer["Typ"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 141 "Pages/Storage.cshtml"
                               Write(SharedLocalizer["GrößeMB"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 142 "Pages/Storage.cshtml"
                               Write(SharedLocalizer["VerwendetMB"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 143 "Pages/Storage.cshtml"
                               Write(SharedLocalizer["Frei"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 144 "Pages/Storage.cshtml"
                               Write(SharedLocalizer["AutoGrowth"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 145 "Pages/Storage.cshtml"
                               Write(SharedLocalizer["LeseLatenzMs"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 146 "Pages/Storage.cshtml"
                               Write(SharedLocalizer["SchreibLatenzMs"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 147 "Pages/Storage.cshtml"
                               Write(SharedLocalizer["Pfad"]);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</th>
                            </tr>
                        </thead>
                        <tbody>
");
#nullable restore
#line 150 "Pages/Storage.cshtml"
                             foreach (var f in db.OrderBy(x => x.FileType))
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <tr");
            BeginWriteAttribute("class", " class=\"", 9050, "\"", 9156, 1);
#nullable restore
#line 152 "Pages/Storage.cshtml"
WriteAttributeValue("", 9058, f.FreeSpacePercent < 15 ? "table-danger" : f.FreeSpacePercent < 25 ? "table-warning" : "", 9058, 98, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n                                    <td>");
#nullable restore
#line 153 "Pages/Storage.cshtml"
                                   Write(f.FileName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                    <td><span");
            BeginWriteAttribute("class", " class=\"", 9264, "\"", 9340, 2);
            WriteAttributeValue("", 9272, "badge", 9272, 5, true);
            WriteAttributeValue(" ", 9277, "bg-" + (f.FileType == "LOG" ? "warning text-dark" : "info"), 9278, 62, false);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 154 "Pages/Storage.cshtml"
                                                                                                           Write(f.FileType);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></td>\n                                    <td>");
#nullable restore
#line 155 "Pages/Storage.cshtml"
                                   Write(f.SizeMB.ToString("N0"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                    <td>");
#nullable restore
#line 156 "Pages/Storage.cshtml"
                                   Write(f.UsedMB.ToString("N0"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</td>
                                    <td>
                                        <div class=""progress"" style=""height: 20px; min-width: 80px;"">
                                            <div"); 
            BeginWriteAttribute("class", " class=\"", 9706, "\"", 9829, 2);
            WriteAttributeValue("", 9714, "progress-bar", 9714, 12, true);
            WriteAttributeValue(" ", 9726, "bg-" + (f.FreeSpacePercent < 15 ? "danger" : f.FreeSpacePercent < 25 ? "warning" : "success"), 9727, 102, false);
            EndWriteAttribute();
            BeginWriteAttribute("style", "\n                                                 style=\"", 9830, "\"", 9942, 3);
            WriteAttributeValue("", 9887, "width:", 9887, 6, true);
            WriteAttributeValue(" ", 9893, (100 - f.FreeSpacePercent).ToString("F0"), 9894, 47, false);
            WriteAttributeValue("", 9941, "%", 9941, 1, true);
            EndWriteAttribute();
            WriteLiteral(">\n                                                ");
#nullable restore
#line 161 "Pages/Storage.cshtml"
                                           Write(f.FreeSpacePercent.ToString("F1"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"%
                                            </div>
                                        </div>
                                    </td>
                                    <td>");
#nullable restore
#line 165 "Pages/Storage.cshtml"
                                   Write(f.IsPercentGrowth ? $"{f.AutoGrowthMB}%" : $"{f.AutoGrowthMB} MB");

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                    <td");
            BeginWriteAttribute("class", " class=\"", 10334, "\"", 10441, 1);
#nullable restore
#line 166 "Pages/Storage.cshtml"
WriteAttributeValue("", 10342, f.ReadLatencyMs > 100 ? "text-danger fw-bold" : f.ReadLatencyMs > 50 ? "text-warning" : "", 10342, 99, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 166 "Pages/Storage.cshtml"
                                                                                                                                                                                                                       Write(f.ReadLatencyMs.ToString("F1"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                    <td");
            BeginWriteAttribute("class", " class=\"", 10522, "\"", 10631, 1);
#nullable restore
#line 167 "Pages/Storage.cshtml"
WriteAttributeValue("", 10530, f.WriteLatencyMs > 100 ? "text-danger fw-bold" : f.WriteLatencyMs > 50 ? "text-warning" : "", 10530, 101, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 167 "Pages/Storage.cshtml"
                                                                                                                                                                                                                            Write(f.WriteLatencyMs.ToString("F1"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                    <td><small class=\"text-muted\">");
#nullable restore
#line 168 "Pages/Storage.cshtml"
                                                             Write(f.PhysicalName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</small></td>\n                                </tr>\n");
#nullable restore
#line 170 "Pages/Storage.cshtml"
                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                        </tbody>\n                    </table>\n                </div>\n            </div>\n");
#nullable restore
#line 175 "Pages/Storage.cshtml"
        }

        if (Model.VlfCounts.Any())
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <div class=\"card mt-4\">\n                <div class=\"card-header\"><i class=\"fas fa-list-ol me-2\"></i>");
#nullable restore
#line 178 "Pages/Storage.cshtml"
                                                                        Write(SharedLocalizer["VLFVirtualLogFilesAnzahl"]);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</div>
                <div class=""card-body p-0"">
                    <table class=""table table-sm table-striped mb-0"">
                        <thead class=""table-dark"">
                            <tr>
                                <th>");
#nullable restore
#line 182 "Pages/Storage.cshtml"
                               Write(SharedLocalizer["Datenbank"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 183 "Pages/Storage.cshtml"
                               Write(SharedLocalizer["VLFAnzahl"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 184 "Pages/Storage.cshtml"
                               Write(SharedLocalizer["LabelStatus"]);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</th>
                            </tr>
                        </thead>
                        <tbody>
");
#nullable restore
#line 187 "Pages/Storage.cshtml"
                             foreach (var v in Model.VlfCounts.OrderByDescending(v => v.VlfCount))
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <tr");
            BeginWriteAttribute("class", " class=\"", 11864, "\"", 11965, 1);
#nullable restore
#line 189 "Pages/Storage.cshtml"
WriteAttributeValue("", 11872, v.Status == "Critical" ? "table-danger" : v.Status == "Warning" ? "table-warning" : "", 11872, 93, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n                                    <td>");
#nullable restore
#line 190 "Pages/Storage.cshtml"
                                   Write(v.DatabaseName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                    <td>");
#nullable restore
#line 191 "Pages/Storage.cshtml"
                                   Write(v.VlfCount);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</td>
                                    <td>
                                        <span");
            BeginWriteAttribute("class", " class=\"", 12176, "\"", 12297, 2);
            WriteAttributeValue("", 12184, "badge", 12184, 5, true);
            WriteAttributeValue(" ", 12189, "bg-" + (v.Status == "Critical" ? "danger" : v.Status == "Warning" ? "warning text-dark" : "success"), 12190, 107, false);
            EndWriteAttribute();
            WriteLiteral(">\n                                            ");
#nullable restore
#line 194 "Pages/Storage.cshtml"
                                       Write(v.Status);

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                                        </span>\n                                    </td>\n                                </tr>\n");
#nullable restore
#line 198 "Pages/Storage.cshtml"
                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                        </tbody>\n                    </table>\n                </div>\n            </div>\n");
#nullable restore
#line 203 "Pages/Storage.cshtml"
        }
    }
    else if (string.IsNullOrEmpty(Model.ErrorMessage))
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"alert alert-info\"><i class=\"fas fa-info-circle me-2\"></i>");
#nullable restore
#line 205 "Pages/Storage.cshtml"
                                                                         Write(SharedLocalizer["LabelNoData"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
#line 206 "Pages/Storage.cshtml"
    }

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.Extensions.Localization.IStringLocalizer<global::SqlServerHealthMonitor.Resources.SharedResource> SharedLocalizer { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<global::SqlServerHealthMonitor.Pages.StorageModel> Html { get; private set; } = default!;
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<global::SqlServerHealthMonitor.Pages.StorageModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<global::SqlServerHealthMonitor.Pages.StorageModel>)PageContext?.ViewData!;
        public global::SqlServerHealthMonitor.Pages.StorageModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
