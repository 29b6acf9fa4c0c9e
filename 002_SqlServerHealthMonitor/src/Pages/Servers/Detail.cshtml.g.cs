#pragma warning restore 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(global::SqlServerHealthMonitor.Pages.Servers.Pages_Servers_Detail), @"mvc.1.0.razor-page", @"/Pages/Servers/Detail.cshtml")]
namespace SqlServerHealthMonitor.Pages.Servers {
    #line hidden
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.Localization;
    using Microsoft.Extensions.Localization;
    using SqlServerHealthMonitor;
    using SqlServerHealthMonitor.Models;
    using SqlServerHealthMonitor.Resources;
    using SqlServerHealthMonitor.Pages.Servers;
    using SqlServerHealthMonitor.Data;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Http.HttpResults;
    using Microsoft.AspNetCore.Http.Json;
    using Microsoft.Data.SqlClient;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Options;
    
    // The script below builds its fetch URL from this same path plus "?handler=ActiveQueries".
    // Changing the route template without updating the script breaks the live query list.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Servers/Detail.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("RouteTemplate", "/servers/detail/{id}")]
    #nullable restore
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Servers_Detail : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page top to bottom: header, health reasons, three summary cards, wait stats,
        /// the live query table, deep links, then the script section.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 1 "Pages/Servers/Detail.cshtml"
  
    // The title uses the server name when one was found, otherwise a fixed fallback text.
    ViewData["Title"] = Model.Server != null ? Model.Server.Name + " — Detail" : "Server Detail";

#line default
#line hidden
#nullable disable
            WriteLiteral("\n");
            WriteLiteral("\n<div class=\"container-fluid\">\n");
#nullable restore
#line 8 "Pages/Servers/Detail.cshtml"
     // With no server nothing else in the body renders. The page title falls back to a generic
     // text in the same case.
     if (Model.Server == null)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"alert alert-warning\">");
#nullable restore
#line 10 "Pages/Servers/Detail.cshtml"
                                    Write(SharedLocalizer["ServerNotFound"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
#line 11 "Pages/Servers/Detail.cshtml"
    }
    else
    {
        // Snapshot and Matrix can each be null independently of the other. Every card below checks
        // the one it reads and shows its own fallback.
        var s = Model.Server;
        var snap = Model.Snapshot;
        var mx = Model.Matrix;

#line default
#line hidden
#nullable disable
            WriteLiteral(@"        <!-- Header -->
        <div class=""d-flex justify-content-between align-items-start mb-3"">
            <div>
                <h1 class=""display-6 mb-1"">
                    <i class=""fas fa-server me-2""></i>");
#nullable restore
#line 18 "Pages/Servers/Detail.cshtml"
                                                Write(s.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("\n");
#nullable restore
#line 19 "Pages/Servers/Detail.cshtml"
                     if (snap != null)
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <span");
            // The status is matched by its ToString text, so the badge colour depends on the
            // member name, not its numeric value.
            BeginWriteAttribute("class", " class=\"", 1607, "\"", 1667, 3);
            WriteAttributeValue("", 1615, "badge", 1615, 5, true);
            WriteAttributeValue(" ", 1620, 
#nullable restore
#line 20 "Pages/Servers/Detail.cshtml"
                                                                    StatusBadgeClass(snap.Status.ToString())

#line default
#line hidden
#nullable disable
            , 1621, 41, false);
            WriteAttributeValue(" ", 1662, "ms-2", 1663, 5, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 20 "Pages/Servers/Detail.cshtml"
                                                                                                         Write(snap.Status);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n");
#nullable restore
#line 21 "Pages/Servers/Detail.cshtml"
                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                </h1>\n                <div class=\"text-muted small\">\n                    <code>");
#nullable restore
#line 24 "Pages/Servers/Detail.cshtml"
                     // Math.Min keeps Substring in range for strings shorter than 80 characters.
                     // The "…" written after it appears even when nothing was cut.
                     var shownCs = ConnectionStringForDisplay(s.ConnectionString);
                     Write(shownCs.Substring(0, Math.Min(80, shownCs.Length)));

#line default
#line hidden
#nullable disable
            WriteLiteral("…</code>\n");
#nullable restore
#line 25 "Pages/Servers/Detail.cshtml"
                     if (snap != null)
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <span class=\"ms-2\">·  last sample ");
#nullable restore
#line 27 "Pages/Servers/Detail.cshtml"
                                                                // The age is measured against DateTime.UtcNow, so
                                                                // CollectedAt must be in UTC for this to be right.
                                                                // The cast truncates toward zero: a sample taken
                                                                // 12.9 s ago shows "12s".
                                                                Write((int)(DateTime.UtcNow - snap.CollectedAt).TotalSeconds);

#line default
#line hidden
#nullable disable
            WriteLiteral("s ago</span>\n");
#nullable restore
#line 28 "Pages/Servers/Detail.cshtml"
                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                </div>\n            </div>\n            <div class=\"btn-group\">\n                <a href=\"/dashboard\" class=\"btn btn-outline-secondary\"><i class=\"fas fa-arrow-left me-1\"></i>");
#nullable restore
#line 32 "Pages/Servers/Detail.cshtml"
                                                                              Write(SharedLocalizer["NavDashboard"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\n                <a");
            BeginWriteAttribute("href", " href=\"", 2341, "\"", 2367, 2);
            WriteAttributeValue("", 2348, "/servers/edit/", 2348, 14, true);
#nullable restore
#line 33 "Pages/Servers/Detail.cshtml"
// The edit link uses the same id that routes this page.
WriteAttributeValue("", 2362, s.Id, 2362, 5, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"btn btn-outline-secondary\"><i class=\"fas fa-cog me-1\"></i>");
#nullable restore
#line 33 "Pages/Servers/Detail.cshtml"
                                                                                                       Write(SharedLocalizer["ButtonEdit"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\n            </div>\n        </div>\n");
            WriteLiteral("        <!-- Health Reasons -->\n");
#nullable restore
#line 39 "Pages/Servers/Detail.cshtml"
         // Assumes HealthReasons is never null whenever Matrix is present. The whole block is
         // hidden when there are no reasons.
         if (mx != null && mx.HealthReasons.Any())
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <div class=\"alert alert-warning mb-3\">\n                <strong class=\"me-2\"><i class=\"fas fa-exclamation-triangle me-1\"></i>");
#nullable restore
#line 41 "Pages/Servers/Detail.cshtml"
                                                                     Write(SharedLocalizer["WhyThisStatus"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\n");
#nullable restore
#line 42 "Pages/Servers/Detail.cshtml"
                 foreach (var r in mx.HealthReasons)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <span");
            BeginWriteAttribute("class", " class=\"", 2869, "\"", 2914, 3);
            WriteAttributeValue("", 2877, "badge", 2877, 5, true);
            // Health reasons use the badge vocabulary, "critical" or "warning", not the short one
            // used by SevClass.
            WriteAttributeValue(" ", 2882, 
#nullable restore
#line 43 "Pages/Servers/Detail.cshtml"
                                                SevBadgeClass(r.Severity)

#line default
#line hidden
#nullable disable
            , 2883, 26, false);
            WriteAttributeValue(" ", 2909, "me-1", 2910, 5, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 43 "Pages/Servers/Detail.cshtml"
                                                                                             Write(r.Text);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n");
#nullable restore
#line 44 "Pages/Servers/Detail.cshtml"
                }

#line default
#line hidden
#nullable disable
            WriteLiteral("            </div>\n");
#nullable restore
#line 46 "Pages/Servers/Detail.cshtml"
        }

#line default
#line hidden
#nullable disable
#nullable restore
#line 48 "Pages/Servers/Detail.cshtml"
         // This alert only explains the gap. The cards below still render, each with its own
         // no-data text.
         if (snap == null)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral(@"            <div class=""alert alert-danger"">
                No recent sample for this server. The dashboard background probe hasn't reached it yet,
                or it's unreachable.
            </div>
");
#nullable restore
#line 53 "Pages/Servers/Detail.cshtml"
        }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"        <!-- Three-column summary: live perf, infra, recent events count -->
        <div class=""row g-3 mb-3"">
            <div class=""col-md-4"">
                <div class=""card h-100"">
                    <div class=""card-header""><h6 class=""mb-0""><i class=""fas fa-tachometer-alt me-2""></i>");
#nullable restore
#line 58 "Pages/Servers/Detail.cshtml"
                                                                                    Write(SharedLocalizer["LivePerformance"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h6></div>\n                    <div class=\"card-body\">\n");
#nullable restore
#line 60 "Pages/Servers/Detail.cshtml"
                         // The live performance table reads only the snapshot. Without one, the
                         // card shows a short notice instead of zeros.
                         if (snap != null)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <table class=\"table table-sm mb-0\">\n                                <tbody>\n                                    <tr><td>");
#nullable restore
#line 63 "Pages/Servers/Detail.cshtml"
                                       Write(SharedLocalizer["RankCpu"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"text-end fw-bold\">");
#nullable restore
#line 63 "Pages/Servers/Detail.cshtml"
                                                                                 // "F1" rounds to one decimal, so 42.37 shows as
                                                                                 // "42.4". The MB figure below uses "N0", with group
                                                                                 // separators that follow the current culture.
                                                                                 Write(snap.CpuUsagePercent.ToString("F1"));

#line default
#line hidden
#nullable disable
            WriteLiteral("%</td></tr>\n                                    <tr><td>");
#nullable restore
#line 64 "Pages/Servers/Detail.cshtml"
                                       Write(SharedLocalizer["MemoryUsed"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"text-end fw-bold\">");
#nullable restore
#line 64 "Pages/Servers/Detail.cshtml"
                                                                                  Write(snap.MemoryUsageMB.ToString("N0"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" MB</td></tr>\n                                    <tr><td>");
#nullable restore
#line 65 "Pages/Servers/Detail.cshtml"
                                       Write(SharedLocalizer["ActiveConnections_2"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"text-end fw-bold\">");
#nullable restore
#line 65 "Pages/Servers/Detail.cshtml"
                                                                                           Write(snap.ActiveConnections);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td></tr>\n                                    <tr>\n                                        <td>");
#nullable restore
#line 67 "Pages/Servers/Detail.cshtml"
                                       Write(SharedLocalizer["BlockedSessions"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                        <td");
            BeginWriteAttribute("class", " class=\"", 4417, "\"", 4491, 3);
            WriteAttributeValue("", 4425, "text-end", 4425, 8, true);
            WriteAttributeValue(" ", 4433, "fw-bold", 4434, 8, true);
            WriteAttributeValue(" ", 4441, 
#nullable restore
#line 68 "Pages/Servers/Detail.cshtml"
                                                       snap.BlockedProcesses > 0 ? "text-danger" : ""

#line default
#line hidden
#nullable disable
            , 4442, 49, false);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 68 "Pages/Servers/Detail.cshtml"
                                                                                                                      Write(snap.BlockedProcesses);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                    </tr>\n");
#nullable restore
#line 70 "Pages/Servers/Detail.cshtml"
                                     // On an empty list FirstOrDefault gives null, and the row is
                                     // skipped. OrderByDescending is stable, so among equal wait
                                     // times the earliest entry wins. This matches the first row
                                     // of the top-10 table further down.
                                     var topWait = snap.WaitStats.OrderByDescending(w => w.WaitTimeMs).FirstOrDefault();
                                    if (topWait != null)
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <tr><td>");
#nullable restore
#line 72 "Pages/Servers/Detail.cshtml"
                                           Write(SharedLocalizer["DominantWait_2"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"text-end\"><code>");
#nullable restore
#line 72 "Pages/Servers/Detail.cshtml"
                                                                                          Write(topWait.WaitType);

#line default
#line hidden
#nullable disable
            WriteLiteral("</code></td></tr>\n");
#nullable restore
#line 73 "Pages/Servers/Detail.cshtml"
                                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                </tbody>\n                            </table>\n");
#nullable restore
#line 76 "Pages/Servers/Detail.cshtml"
                        }
                        else
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <div class=\"text-muted small\">");
#nullable restore
#line 79 "Pages/Servers/Detail.cshtml"
                                                      Write(SharedLocalizer["NoLiveSampleAvailable"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
#line 80 "Pages/Servers/Detail.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                    </div>
                </div>
            </div>

            <div class=""col-md-4"">
                <div class=""card h-100"">
                    <div class=""card-header""><h6 class=""mb-0""><i class=""fas fa-stethoscope me-2""></i>");
#nullable restore
#line 85 "Pages/Servers/Detail.cshtml"
                                                                                      Write(SharedLocalizer["Infrastructure"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h6></div>\n                    <div class=\"card-body\">\n");
#nullable restore
#line 87 "Pages/Servers/Detail.cshtml"
                         // The infrastructure figures come from Matrix alone, so they can show
                         // while the live snapshot is missing.
                         if (mx != null)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <table class=\"table table-sm mb-0\">\n                                <tbody>\n                                    <tr>\n                                        <td>");
#nullable restore
#line 91 "Pages/Servers/Detail.cshtml"
                                       Write(SharedLocalizer["Deadlocks24h"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                        <td");
            // Deadlocks turn red and bold at any count above zero.
            BeginWriteAttribute("class", " class=\"", 6026, "\"", 6093, 2);
            WriteAttributeValue("", 6034, "text-end", 6034, 8, true);
            WriteAttributeValue(" ", 6042, 
#nullable restore
#line 92 "Pages/Servers/Detail.cshtml"
                                                       mx.Deadlocks24h > 0 ? "text-danger fw-bold" : ""

#line default
#line hidden
#nullable disable
            , 6043, 50, false);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 92 "Pages/Servers/Detail.cshtml"
                                                                                                              Write(mx.Deadlocks24h);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                    </tr>\n                                    <tr>\n                                        <td>");
#nullable restore
#line 95 "Pages/Servers/Detail.cshtml"
                                       Write(SharedLocalizer["DiskFreeWorst"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                        <td");
            BeginWriteAttribute("class", " class=\"", 6325, "\"", 6370, 2);
            WriteAttributeValue("", 6333, "text-end", 6333, 8, true);
            // The colour comes from the storage severity, not from the percentage shown. The two
            // must be kept consistent where they are computed.
            WriteAttributeValue(" ", 6341, 
#nullable restore
#line 96 "Pages/Servers/Detail.cshtml"
                                                      SevClass(mx.StorageSeverity)

#line default
#line hidden
#nullable disable
            , 6342, 28, false);
            EndWriteAttribute();
            WriteLiteral(">\n                                            ");
#nullable restore
#line 97 "Pages/Servers/Detail.cshtml"
                                       // "F0" rounds to a whole number, so 7.6 shows as "8%". A
                                       // missing value shows a dash, not 0%.
                                       Write(mx.StorageWorstFreePercent.HasValue ? $"{mx.StorageWorstFreePercent.Value:F0}%" : "—");

#line default
#line hidden
#nullable disable
            WriteLiteral("\n");
#nullable restore
#line 98 "Pages/Servers/Detail.cshtml"
                                             // The name line appears only when a worst database is
                                             // known. An empty string is treated like null.
                                             if (!string.IsNullOrEmpty(mx.StorageWorstDb))
                                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                <small class=\"text-muted d-block\">");
#nullable restore
#line 99 "Pages/Servers/Detail.cshtml"
                                                                             Write(mx.StorageWorstDb);

#line default
#line hidden
#nullable disable
            WriteLiteral("</small>\n");
#nullable restore
#line 100 "Pages/Servers/Detail.cshtml"
                                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        </td>\n                                    </tr>\n                                    <tr>\n                                        <td>");
#nullable restore
#line 104 "Pages/Servers/Detail.cshtml"
                                       Write(SharedLocalizer["TempdbUsage"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                        <td");
            BeginWriteAttribute("class", " class=\"", 7047, "\"", 7091, 2);
            WriteAttributeValue("", 7055, "text-end", 7055, 8, true);
            WriteAttributeValue(" ", 7063, 
#nullable restore
#line 105 "Pages/Servers/Detail.cshtml"
                                                     SevClass(mx.TempDbSeverity)

#line default
#line hidden
#nullable disable
            , 7064, 27, false);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 105 "Pages/Servers/Detail.cshtml"
                                                                                                       // The same rule as storage: the colour follows
                                                                                                       // TempDbSeverity, and a missing percentage shows a
                                                                                                       // dash.
                                                                                                       Write(mx.TempDbUsedPercent.HasValue ? $"{mx.TempDbUsedPercent.Value:F0}%" : "—");

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                    </tr>\n                                    <tr>\n                                        <td>");
#nullable restore
#line 108 "Pages/Servers/Detail.cshtml"
                                       Write(SharedLocalizer["IndexFragmentation"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                        <td");
            BeginWriteAttribute("class", " class=\"", 7387, "\"", 7430, 2);
            WriteAttributeValue("", 7395, "text-end", 7395, 8, true);
            WriteAttributeValue(" ", 7403, 
#nullable restore
#line 109 "Pages/Servers/Detail.cshtml"
                                                     SevClass(mx.IndexSeverity)

#line default
#line hidden
#nullable disable
            , 7404, 26, false);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 109 "Pages/Servers/Detail.cshtml"
                                                                                                      // The same rule again: the colour follows
                                                                                                      // IndexSeverity, and a missing percentage shows a
                                                                                                      // dash.
                                                                                                      Write(mx.IndexFragPercent.HasValue ? $"{mx.IndexFragPercent.Value:F0}%" : "—");

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                    </tr>\n                                </tbody>\n                            </table>\n");
#nullable restore
#line 113 "Pages/Servers/Detail.cshtml"
                        }
                        else
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <div class=\"text-muted small\">");
#nullable restore
#line 116 "Pages/Servers/Detail.cshtml"
                                                      Write(SharedLocalizer["NoDataYet"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
#line 117 "Pages/Servers/Detail.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                    </div>
                </div>
            </div>

            <div class=""col-md-4"">
                <div class=""card h-100"">
                    <div class=""card-header d-flex justify-content-between align-items-center"">
                        <h6 class=""mb-0""><i class=""fas fa-bell me-2""></i>");
#nullable restore
#line 124 "Pages/Servers/Detail.cshtml"
                                                    Write(SharedLocalizer["RecentEvents48h"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h6>\n                        <span class=\"badge bg-secondary\">");
#nullable restore
#line 125 "Pages/Servers/Detail.cshtml"
                                                    // The badge shows the full count while the list
                                                    // below stops at 20. With 35 events the badge reads
                                                    // 35 and only 20 rows appear.
                                                    Write(Model.RecentErrors.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n                    </div>\n                    <div class=\"card-body p-0\" style=\"max-height: 320px; overflow-y: auto;\">\n");
#nullable restore
#line 128 "Pages/Servers/Detail.cshtml"
                         if (Model.RecentErrors.Any())
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <ul class=\"list-group list-group-flush\">\n");
#nullable restore
#line 130 "Pages/Servers/Detail.cshtml"
                                 // Take(20) keeps the card within its scrolling height. The events
                                 // are shown in the order the model supplies, with no re-sorting
                                 // here.
                                 foreach (var n in Model.RecentErrors.Take(20))
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <li class=\"list-group-item py-2\">\n                                        <div class=\"d-flex justify-content-between align-items-start\">\n                                            <div>\n                                                <span");
            BeginWriteAttribute("class", " class=\"", 8938, "\"", 8984, 3);
            WriteAttributeValue("", 8946, "badge", 8946, 5, true);
            // Event severities also go through the badge vocabulary. The raw severity text is
            // printed inside the badge as-is.
            WriteAttributeValue(" ", 8951, 
#nullable restore
#line 133 "Pages/Servers/Detail.cshtml"
                                                            SevBadgeClass(n.Severity)

#line default
#line hidden
#nullable disable
            , 8952, 27, false);
            WriteAttributeValue(" ", 8979, "me-1", 8980, 5, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 133 "Pages/Servers/Detail.cshtml"
                                                                                                 Write(n.Severity);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n");
#nullable restore
#line 134 "Pages/Servers/Detail.cshtml"
                                                 // The title is a link only when a URL is present.
                                                 // Otherwise it is plain bold text.
                                                 if (!string.IsNullOrEmpty(n.DetailUrl))
                                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                    <a");
            BeginWriteAttribute("href", " href=\"", 9200, "\"", 9220, 1);
#nullable restore
#line 135 "Pages/Servers/Detail.cshtml"
WriteAttributeValue("", 9207, n.DetailUrl, 9207, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("><strong>");
#nullable restore
#line 135 "Pages/Servers/Detail.cshtml"
                                                                         Write(n.Title);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></a>\n");
#nullable restore
#line 136 "Pages/Servers/Detail.cshtml"
                                                }
                                                else
                                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                    <strong>");
#nullable restore
#line 139 "Pages/Servers/Detail.cshtml"
                                                       Write(n.Title);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\n");
#nullable restore
#line 140 "Pages/Servers/Detail.cshtml"
                                                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 141 "Pages/Servers/Detail.cshtml"
                                                 // The detail line is left out entirely when it is
                                                 // empty, so no blank line appears.
                                                 if (!string.IsNullOrEmpty(n.Detail))
                                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                    <div class=\"text-muted small\">");
#nullable restore
#line 142 "Pages/Servers/Detail.cshtml"
                                                                             Write(n.Detail);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
#line 143 "Pages/Servers/Detail.cshtml"
                                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                            </div>\n                                            <small class=\"text-muted text-nowrap ms-2\">");
#nullable restore
#line 145 "Pages/Servers/Detail.cshtml"
                                                                                  // ToLocalTime converts to the web host's time zone,
                                                                                  // not the viewer's. The format leaves out the year,
                                                                                  // so events from different years can show the same
                                                                                  // text.
                                                                                  Write(n.When.ToLocalTime().ToString("MM-dd HH:mm"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</small>\n                                        </div>\n                                    </li>\n");
#nullable restore
#line 148 "Pages/Servers/Detail.cshtml"
                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("                            </ul>\n");
#nullable restore
#line 150 "Pages/Servers/Detail.cshtml"
                        }
                        else
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <div class=\"text-muted small p-3\"><i class=\"fas fa-check-circle me-2\"></i>");
#nullable restore
#line 152 "Pages/Servers/Detail.cshtml"
                                                                                                        Write(SharedLocalizer["NothingOfNoteInTheLast48Hours"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
#line 153 "Pages/Servers/Detail.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                    </div>
                </div>
            </div>
        </div>
        <!-- Wait Stats -->
");
#nullable restore
#line 158 "Pages/Servers/Detail.cshtml"
         // The whole wait-stats card is hidden when there is no snapshot or no entries. This
         // avoids an empty table.
         if (snap != null && snap.WaitStats.Any())
        {

#line default
#line hidden
#nullable disable
            WriteLiteral(@"            <div class=""card mb-3"">
                <div class=""card-header""><h6 class=""mb-0""><i class=""fas fa-clock me-2""></i>");
#nullable restore
#line 160 "Pages/Servers/Detail.cshtml"
                                                                                Write(SharedLocalizer["WaitStatsTop10ByTime"]);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</h6></div>
                <div class=""card-body p-0"">
                    <div class=""table-responsive"">
                        <table class=""table table-sm table-hover mb-0"">
                            <thead><tr>
                                <th>");
#nullable restore
#line 164 "Pages/Servers/Detail.cshtml"
                                 Write(SharedLocalizer["WaitType_3"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th class=\"text-end\">");
#nullable restore
#line 165 "Pages/Servers/Detail.cshtml"
                                                Write(SharedLocalizer["WaitTimeMs"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th class=\"text-end\">");
#nullable restore
#line 166 "Pages/Servers/Detail.cshtml"
                                                Write(SharedLocalizer["Tasks"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th class=\"text-end\">");
#nullable restore
#line 167 "Pages/Servers/Detail.cshtml"
                                                Write(SharedLocalizer["MaxWaitMs"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                            </tr></thead>\n                            <tbody>\n");
#nullable restore
#line 169 "Pages/Servers/Detail.cshtml"
                                 // The same ordering as the dominant-wait row, capped at 10 rows.
                                 // With fewer than 10 entries, all of them are shown.
                                 foreach (var w in snap.WaitStats.OrderByDescending(x => x.WaitTimeMs).Take(10))
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <tr>\n                                        <td><code>");
#nullable restore
#line 171 "Pages/Servers/Detail.cshtml"
                                             Write(w.WaitType);

#line default
#line hidden
#nullable disable
            WriteLiteral("</code></td>\n                                        <td class=\"text-end\">");
#nullable restore
#line 172 "Pages/Servers/Detail.cshtml"
                                                        // "N0" adds culture-dependent group separators:
                                                        // 1234567 shows as "1,234,567" under en-US.
                                                        Write(w.WaitTimeMs.ToString("N0"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                        <td class=\"text-end\">");
#nullable restore
#line 173 "Pages/Servers/Detail.cshtml"
                                                        Write(w.WaitingTasksCount.ToString("N0"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                        <td class=\"text-end\">");
#nullable restore
#line 174 "Pages/Servers/Detail.cshtml"
                                                        Write(w.MaxWaitTimeMs.ToString("N0"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                    </tr>\n");
#nullable restore
#line 176 "Pages/Servers/Detail.cshtml"
                                }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                            </tbody>
                        </table>
                    </div>
                </div>
            </div>
");
#nullable restore
#line 182 "Pages/Servers/Detail.cshtml"
        }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"        <!-- Active Queries (live, JS-loaded) -->
        <div class=""card mb-3"">
            <div class=""card-header d-flex justify-content-between align-items-center"">
                <h6 class=""mb-0""><i class=""fas fa-bolt me-2""></i>");
#nullable restore
#line 185 "Pages/Servers/Detail.cshtml"
                                                              Write(SharedLocalizer["ActiveQueriesLive"]);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</h6>
                <div class=""d-flex align-items-center gap-2"">
                    <div class=""input-group input-group-sm"" style=""width: auto;"">
                        <span class=""input-group-text"">");
#nullable restore
#line 188 "Pages/Servers/Detail.cshtml"
                                                   Write(SharedLocalizer["MinElapsedMs_2"]);

#line default
#line hidden
#nullable disable
            // The script reads this input on every load. Its min of 0 and step of 100 only guide
            // the browser, so the script still guards against non-numeric text.
            WriteLiteral("</span>\n                        <input type=\"number\" id=\"active-min-elapsed\" class=\"form-control form-control-sm\" value=\"1000\" min=\"0\" step=\"100\" style=\"width: 100px;\" />\n                    </div>\n                    <div class=\"form-check form-check-inline m-0\">\n                        <input class=\"form-check-input\" type=\"checkbox\" id=\"active-autorefresh\" />\n                        <label class=\"form-check-label small\" for=\"active-autorefresh\">");
#nullable restore
#line 192 "Pages/Servers/Detail.cshtml"
                                                                                 Write(SharedLocalizer["Auto10s"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\n                    </div>\n                    <button type=\"button\" class=\"btn btn-sm btn-outline-primary\" id=\"active-refresh\"><i class=\"fas fa-sync-alt\"></i></button>\n                </div>\n            </div>\n            <div class=\"card-body p-0\">\n                <div class=\"table-responsive\">\n                    <table class=\"table table-sm table-hover mb-0\">\n                        <thead>\n                            <tr>\n                                <th>");
#nullable restore
#line 200 "Pages/Servers/Detail.cshtml"
                                 Write(SharedLocalizer["SPID"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 201 "Pages/Servers/Detail.cshtml"
                                 Write(SharedLocalizer["Statement"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 202 "Pages/Servers/Detail.cshtml"
                                 Write(SharedLocalizer["DB_2"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 203 "Pages/Servers/Detail.cshtml"
                                 Write(SharedLocalizer["Started"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 204 "Pages/Servers/Detail.cshtml"
                                 Write(SharedLocalizer["Elapsed"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 205 "Pages/Servers/Detail.cshtml"
                                 Write(SharedLocalizer["RankCpu"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 206 "Pages/Servers/Detail.cshtml"
                                 Write(SharedLocalizer["Reads"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 207 "Pages/Servers/Detail.cshtml"
                                 Write(SharedLocalizer["Wait"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 208 "Pages/Servers/Detail.cshtml"
                                 Write(SharedLocalizer["BlockedBy"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\n                                <th>");
#nullable restore
#line 209 "Pages/Servers/Detail.cshtml"
                                 Write(SharedLocalizer["LoginHost"]);

#line default
#line hidden
#nullable disable
            // The script replaces the contents of this tbody by id. The loading row stays visible
            // until the first fetch succeeds.
            WriteLiteral("</th>\n                            </tr>\n                        </thead>\n                        <tbody id=\"active-queries-body\">\n                            <tr><td colspan=\"10\" class=\"text-center text-muted py-3\"><i class=\"fas fa-spinner fa-spin me-2\"></i>");
#nullable restore
#line 212 "Pages/Servers/Detail.cshtml"
                                                                                                                                                                          Write(SharedLocalizer["Loading"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td></tr>\n                        </tbody>\n                    </table>\n                </div>\n            </div>\n        </div>\n");
            WriteLiteral(@"        <!-- Quick links to deep pages -->
        <div class=""card mb-4"">
            <div class=""card-header""><h6 class=""mb-0""><i class=""fas fa-external-link-alt me-2""></i>");
#nullable restore
#line 219 "Pages/Servers/Detail.cshtml"
                                                                                  Write(SharedLocalizer["DrillInto"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h6></div>\n            <div class=\"card-body py-2\">\n                <a");
            // Each deep link passes the server id as SelectedServerId, so the target page opens
            // with this server already selected.
            BeginWriteAttribute("href", " href=\"", 14988, "\"", 15030, 2);
            WriteAttributeValue("", 14995, "/performance?SelectedServerId=", 14995, 30, true);
#nullable restore
#line 221 "Pages/Servers/Detail.cshtml"
WriteAttributeValue("", 15025, s.Id, 15025, 5, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"btn btn-sm btn-outline-primary me-1 mb-1\"><i class=\"fas fa-tachometer-alt me-1\"></i>");
#nullable restore
#line 221 "Pages/Servers/Detail.cshtml"
                                                                                                      Write(SharedLocalizer["PerformanceOverview"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\n                <a");
            BeginWriteAttribute("href", " href=\"", 15185, "\"", 15235, 2);
            WriteAttributeValue("", 15192, "/performance/queries?SelectedServerId=", 15192, 38, true);
#nullable restore
#line 222 "Pages/Servers/Detail.cshtml"
WriteAttributeValue("", 15230, s.Id, 15230, 5, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"btn btn-sm btn-outline-primary me-1 mb-1\"><i class=\"fas fa-search me-1\"></i>");
#nullable restore
#line 222 "Pages/Servers/Detail.cshtml"
                                                                                                   Write(SharedLocalizer["NavQueryAnalysis"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\n                <a");
            BeginWriteAttribute("href", " href=\"", 15379, "\"", 15436, 2);
            WriteAttributeValue("", 15386, "/performance/active-queries?SelectedServerId=", 15386, 45, true);
#nullable restore
#line 223 "Pages/Servers/Detail.cshtml"
WriteAttributeValue("", 15431, s.Id, 15431, 5, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"btn btn-sm btn-outline-warning me-1 mb-1\"><i class=\"fas fa-bolt me-1\"></i>");
#nullable restore
#line 223 "Pages/Servers/Detail.cshtml"
                                                                                                     Write(SharedLocalizer["NavActiveQueries"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\n                <a");
            BeginWriteAttribute("href", " href=\"", 15578, "\"", 15626, 2);
            WriteAttributeValue("", 15585, "/performance/waits?SelectedServerId=", 15585, 36, true);
#nullable restore
#line 224 "Pages/Servers/Detail.cshtml"
WriteAttributeValue("", 15621, s.Id, 15621, 5, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"btn btn-sm btn-outline-primary me-1 mb-1\"><i class=\"fas fa-clock me-1\"></i>");
#nullable restore
#line 224 "Pages/Servers/Detail.cshtml"
                                                                                             Write(SharedLocalizer["NavWaitStatistics"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\n                <a");
            BeginWriteAttribute("href", " href=\"", 15770, "\"", 15825, 2);
            WriteAttributeValue("", 15777, "/performance/index-health?SelectedServerId=", 15777, 43, true);
#nullable restore
#line 225 "Pages/Servers/Detail.cshtml"
WriteAttributeValue("", 15820, s.Id, 15820, 5, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"btn btn-sm btn-outline-primary me-1 mb-1\"><i class=\"fas fa-database me-1\"></i>");
#nullable restore
#line 225 "Pages/Servers/Detail.cshtml"
                                                                                             Write(SharedLocalizer["NavIndexHealth"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\n                <a");
            BeginWriteAttribute("href", " href=\"", 15969, "\"", 16016, 2);
            WriteAttributeValue("", 15976, "/blocking/current?SelectedServerId=", 15976, 35, true);
#nullable restore
#line 226 "Pages/Servers/Detail.cshtml"
WriteAttributeValue("", 16011, s.Id, 16011, 5, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"btn btn-sm btn-outline-primary me-1 mb-1\"><i class=\"fas fa-ban me-1\"></i>");
#nullable restore
#line 226 "Pages/Servers/Detail.cshtml"
                                                                                           Write(SharedLocalizer["NavBlocking"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\n                <a");
            BeginWriteAttribute("href", " href=\"", 16152, "\"", 16201, 2);
            WriteAttributeValue("", 16159, "/blocking/deadlocks?SelectedServerId=", 16159, 37, true);
#nullable restore
#line 227 "Pages/Servers/Detail.cshtml"
WriteAttributeValue("", 16196, s.Id, 16196, 5, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"btn btn-sm btn-outline-danger me-1 mb-1\"><i class=\"fas fa-skull-crossbones me-1\"></i>");
#nullable restore
#line 227 "Pages/Servers/Detail.cshtml"
                                                                                                     Write(SharedLocalizer["NavDeadlocks"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\n                <a");
            BeginWriteAttribute("href", " href=\"", 16350, "\"", 16388, 2);
            WriteAttributeValue("", 16357, "/storage?SelectedServerId=", 16357, 26, true);
#nullable restore
#line 228 "Pages/Servers/Detail.cshtml"
WriteAttributeValue("", 16383, s.Id, 16383, 5, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"btn btn-sm btn-outline-primary me-1 mb-1\"><i class=\"fas fa-hdd me-1\"></i>");
#nullable restore
#line 228 "Pages/Servers/Detail.cshtml"
                                                                                     Write(SharedLocalizer["NavStorage"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\n                <a");
            BeginWriteAttribute("href", " href=\"", 16523, "\"", 16560, 2);
            WriteAttributeValue("", 16530, "/tempdb?SelectedServerId=", 16530, 25, true);
#nullable restore
#line 229 "Pages/Servers/Detail.cshtml"
WriteAttributeValue("", 16555, s.Id, 16555, 5, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"btn btn-sm btn-outline-primary me-1 mb-1\"><i class=\"fas fa-flask me-1\"></i>");
#nullable restore
#line 229 "Pages/Servers/Detail.cshtml"
                                                                                    Write(SharedLocalizer["NavTempDb"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\n                <a");
            BeginWriteAttribute("href", " href=\"", 16696, "\"", 16737, 2);
            WriteAttributeValue("", 16703, "/agent-jobs?SelectedServerId=", 16703, 29, true);
#nullable restore
#line 230 "Pages/Servers/Detail.cshtml"
WriteAttributeValue("", 16732, s.Id, 16732, 5, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"btn btn-sm btn-outline-primary me-1 mb-1\"><i class=\"fas fa-tasks me-1\"></i>");
#nullable restore
#line 230 "Pages/Servers/Detail.cshtml"
                                                                                   Write(SharedLocalizer["NavAgentJobs"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\n            </div>\n        </div>\n");
#nullable restore
#line 233 "Pages/Servers/Detail.cshtml"
    }

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n\n");
            // The Scripts section sits outside the Server null check, so this script is emitted
            // even on the not-found page. Its early return on a falsy serverId is what keeps it
            // from wiring up controls that were never rendered.
            DefineSection("Scripts", async() => {
                WriteLiteral("\n    <script>\n        (function () {\n            const serverId = ");
#nullable restore
#line 239 "Pages/Servers/Detail.cshtml"
                        // Html.Raw keeps the serialized id from being HTML-encoded, so a string id
                        // stays a quoted JSON literal. When Server is null this emits the literal
                        // null, and the script stops at its first check.
                        Write(Html.Raw(Json.Serialize(Model.Server?.Id)));

#line default
#line hidden
#nullable disable
                // The auto-refresh preference is stored per server id, so each server page
                // remembers its own toggle. fmtMs checks thresholds before rounding: 90000 gives
                // "1.5m", 2500 gives "2.5s", and 999.6 gives "1000ms". fmtReads works the same
                // way: 2500000 gives "2.5M" and 1500 gives "1.5K". escapeHtml covers the five
                // characters that matter inside element text and quoted attributes. Every
                // server-supplied string goes through it, because rows are inserted with
                // innerHTML. truncate collapses whitespace before measuring, so the 200-character
                // limit counts the one-line form, and "…" is added only when something was cut.
                WriteLiteral(";\n            if (!serverId) return;\n\n            const AUTO_KEY = \'serverDetail.activeQueriesAuto.\' + serverId;\n\n            function fmtMs(ms) {\n                if (ms == null) return \'—\';\n                if (ms >= 60000) return (ms / 60000).toFixed(1) + \'m\';\n                if (ms >= 1000) return (ms / 1000).toFixed(1) + \'s\';\n                return Math.round(ms) + \'ms\';\n            }\n            function fmtReads(n) {\n                if (n == null) return \'—\';\n                if (n >= 1e6) return (n / 1e6).toFixed(1) + \'M\';\n                if (n >= 1e3) return (n / 1e3).toFixed(1) + \'K\';\n                return n.toLocaleString();\n            }\n            function escapeHtml(s) {\n                if (s == null) return \'\';\n                return String(s).replace(/[&<>\"\']/g, c =>\n                    ({\'&\':\'&amp;\',\'<\':\'&lt;\',\'>\':\'&gt;\',\'\"\':\'&quot;\',\"\'\":\'&#39;\'}[c]));\n            }\n            function truncate(s, n) {\n                if (!s) return \'\';\n                const oneLine = s.replace(/\\s+/g, \' \').t");
                // An empty or non-numeric threshold parses to NaN, and "|| 0" turns that into 0,
                // which asks for every query. A reply with success false replaces the body with
                // its error text. A network failure or a non-JSON reply throws into the catch,
                // which only logs, so the table keeps its previous rows or the loading spinner. A
                // missing queries array is treated as empty.
                WriteLiteral("rim();\n                return oneLine.length > n ? oneLine.substring(0, n) + \'…\' : oneLine;\n            }\n\n            async function loadActive() {\n                const minElapsed = parseInt(document.getElementById(\'active-min-elapsed\').value, 10) || 0;\n                const url = `/servers/detail/${encodeURIComponent(serverId)}?handler=ActiveQueries&minElapsedMs=${minElapsed}`;\n                try {\n                    const res = await fetch(url, { headers: { \'Accept\': \'application/json\' } });\n                    const data = await res.json();\n                    const body = document.getElementById(\'active-queries-body\');\n                    if (!data.success) {\n                        body.innerHTML = `<tr><td colspan=\"10\" class=\"text-center text-danger py-3\"><i class=\"fas fa-exclamation-triangle me-2\"></i>${escapeHtml(data.error || \'Failed\')}</td></tr>`;\n                        return;\n                    }\n                    const qs = data.queries || [];\n                    if (qs.length === 0) {\n  ");
                // Every colspan of 10 must match the ten header cells above. A blockingSessionId
                // of 0 or null shows a dash rather than a badge. Elapsed is coloured red from
                // 60000 ms and amber from 10000 ms, so 45000 ms renders as "45.0s" in amber.
                WriteLiteral("                      body.innerHTML = \'<tr><td colspan=\"10\" class=\"text-center text-muted py-3\"><i class=\"fas fa-check-circle me-2\"></i>No active expensive queries.</td></tr>\';\n                        return;\n                    }\n                    body.innerHTML = qs.map(q => {\n                        const start = new Date(q.startTime);\n                        const blocker = q.blockingSessionId\n                            ? `<span class=\"badge bg-danger\">SPID ${q.blockingSessionId}</span>`\n                            : \'<span class=\"text-muted\">—</span>\';\n                        const wait = q.waitType ? `${escapeHtml(q.waitType)} <small class=\"text-muted\">${fmtMs(q.waitTimeMs)}</small>` : \'—\';\n                        return `<tr>\n                            <td><strong>${q.sessionId}</strong></td>\n                            <td><code style=\"font-size:0.8rem; max-width:420px; display:inline-block; word-break:break-word;\">${escapeHtml(truncate(q.statementText, 200))}</code></td>\n                        ");
                WriteLiteral("    <td>${escapeHtml(q.databaseName)}</td>\n                            <td><small>${start.toLocaleTimeString()}</small></td>\n                            <td class=\"${q.elapsedMs >= 60000 ? \'text-danger fw-bold\' : (q.elapsedMs >= 10000 ? \'text-warning fw-bold\' : \'\')}\">${fmtMs(q.elapsedMs)}</td>\n                            <td>${fmtMs(q.cpuMs)}</td>\n                            <td>${fmtReads(q.logicalReads)}</td>\n                            <td>${wait}</td>\n                            <td>${blocker}</td>\n                            <td><small>${escapeHtml(q.loginName)} <span class=\"text-muted\">/ ${escapeHtml(q.hostName)}</span></small></td>\n                        </tr>`;\n                    }).join(\'\');\n                } catch (e) {\n                    console.error(e);\n                }\n            }\n\n            // Wire up controls\n            document.getElementById(\'active-refresh\').addEventListener(\'click\', loadActive);\n            document.getElementById(\'active-min-elapsed\').addEventListener(\'change\', l");
                // Any running interval is cleared before a new one starts, so toggling repeatedly
                // never stacks timers. Ticks are skipped while the tab is hidden. With nothing
                // stored, auto-refresh defaults to on. The final loadActive call runs whatever the
                // toggle says, so the table always fills once on load.
                WriteLiteral("oadActive);\n\n            let autoTimer = null;\n            function applyAuto(enabled) {\n                if (autoTimer) { clearInterval(autoTimer); autoTimer = null; }\n                if (enabled) {\n                    autoTimer = setInterval(() => {\n                        if (document.visibilityState === \'visible\') loadActive();\n                    }, 10000);\n                }\n                localStorage.setItem(AUTO_KEY, enabled ? \'true\' : \'false\');\n            }\n            const autoToggle = document.getElementById(\'active-autorefresh\');\n            const storedAuto = localStorage.getItem(AUTO_KEY);\n            const enabled = storedAuto === null ? true : storedAuto === \'true\';\n            autoToggle.checked = enabled;\n            applyAuto(enabled);\n            autoToggle.addEventListener(\'change\', () => applyAuto(autoToggle.checked));\n\n            loadActive();\n        })();\n    </script>\n");
            }
            );
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// Each key is looked up in the shared resources. A missing key comes back as the key name
        /// itself, not as an error.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public IStringLocalizer<SharedResource> SharedLocalizer { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<DetailModel> Html { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// The view data is cast to the typed dictionary, so Model below is the DetailModel set by
        /// the page handler.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<DetailModel> ViewData { get => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<DetailModel>)PageContext?.ViewData; }
        #nullable disable
        #nullable restore
        /// <summary>
        /// Reads the model from the typed view data on every access. Nothing is cached on this
        /// class.
        /// </summary>
        public DetailModel Model { get => ViewData.Model; }
        #nullable disable
        
        #line 246 "Pages/Servers/Detail.cshtml"
       
    /// <summary>
    /// Expects the short forms "crit", "warn" and "ok". This is a different vocabulary from
    /// SevBadgeClass, and a null or unknown value falls through to the muted class.
    /// </summary>
    static string SevClass(string sev) => sev switch { "crit" => "text-danger fw-bold", "warn" => "text-warning fw-bold", "ok" => "text-success", _ => "text-muted" };
    /// <summary>
    /// Expects the long forms "critical" and "warning". Every other value, including null, renders
    /// as an info badge.
    /// </summary>
    static string SevBadgeClass(string sev) => sev switch { "critical" => "bg-danger", "warning" => "bg-warning text-dark", _ => "bg-info text-dark" };
    /// <summary>
    /// Matches on the exact text of the status. "Offline" and any unrecognised value share the same
    /// secondary badge, so renaming a status member silently drops it to grey.
    /// </summary>
    static string StatusBadgeClass(string status) => status switch { "Online" => "bg-success", "Warning" => "bg-warning text-dark", "Critical" => "bg-danger", "Offline" => "bg-secondary", _ => "bg-secondary" };
    /// <summary>
    /// Returns the connection string without its password, or an empty string when it cannot be parsed.
    /// </summary>
    private static string ConnectionStringForDisplay(string cs)
    {
        try
        {
            var b = new SqlConnectionStringBuilder(cs ?? string.Empty);
            b.Remove("Password");
            return b.ConnectionString ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

#line default
#line hidden
#nullable disable
    }
}
#pragma warning restore 1591
