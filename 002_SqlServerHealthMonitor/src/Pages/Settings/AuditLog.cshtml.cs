/*
 * Admin-only, read-only view of the audit log, filtered and paged by query-string values.
 * OnGetAsync builds one untracked query from whichever filters are set and counts it. It then
 * clamps the requested page into range and fetches that page newest first. It also loads distinct
 * action names for the filter list.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Pages.Settings;

[Authorize(Roles = "Admin")]
public class AuditLogModel : PageModel
{
    private readonly MonitoringDbContext _context;
    /// <summary>
    /// Rows per page; also caps how many action names AvailableActions holds.
    /// </summary>
    private const int PageSize = 50;

    public AuditLogModel(MonitoringDbContext context)
    {
        _context = context;
    }

    [BindProperty(SupportsGet = true)]
    public string? UserFilter { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? ActionFilter { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? StatusFilter { get; set; }  // "success" | "failure" | null

    [BindProperty(SupportsGet = true)]
    public DateTime? FromDate { get; set; }

    [BindProperty(SupportsGet = true)]
    public int CurrentPage { get; set; } = 1;

    public List<AuditLogEntry> Entries { get; set; } = new();
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
    public List<string> AvailableActions { get; set; } = new();

    public async Task OnGetAsync()
    {
        IQueryable<AuditLogEntry> q = _context.AuditLog.AsNoTracking().AsQueryable();

        if (!string.IsNullOrWhiteSpace(UserFilter))
            q = q.Where(e => e.UserName.Contains(UserFilter));
        if (!string.IsNullOrWhiteSpace(ActionFilter))
            q = q.Where(e => e.Action == ActionFilter);
        if (FromDate.HasValue)
        {
            // ToUniversalTime treats a value with unspecified Kind as local time, so the entered
            // date is shifted from the machine's zone before comparing.
            var from = FromDate.Value.ToUniversalTime();
            q = q.Where(e => e.Timestamp >= from);
        }
        // Any other StatusFilter value, including null, applies no status filter.
        if (StatusFilter == "success") q = q.Where(e => e.Success);
        else if (StatusFilter == "failure") q = q.Where(e => !e.Success);

        TotalCount = await q.CountAsync();
        // Example: 101 matches give ceil(2.02)=3 pages; 0 matches still give 1 page.
        TotalPages = Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
        // A requested page 7 becomes 3, and 0 or less becomes 1, so Skip is never negative.
        CurrentPage = Math.Max(1, Math.Min(CurrentPage, TotalPages));

        Entries = await q
            .OrderByDescending(e => e.Timestamp)
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync();

        // Drawn from the whole log rather than the filtered query, sorted alphabetically, and
        // limited to the first PageSize names.
        AvailableActions = await _context.AuditLog
            .Select(e => e.Action)
            .Distinct()
            .OrderBy(a => a)
            .Take(PageSize)
            .ToListAsync();
    }
}
