using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Writes one <see cref="AuditLogEntry"/> row per call.
///
/// The row is saved through its own short-lived DI scope, i.e. its own
/// <see cref="MonitoringDbContext"/>. Sharing the request's context would make the audit's
/// SaveChanges also flush whatever the page has tracked but not (yet, or deliberately not) saved.
/// The scope works with the plain <c>AddDbContext</c> registration; no context factory needed.
///
/// Never throws: callers audit after the real change, and a failed audit must not turn a
/// successful action into an error. Failures are logged as warnings. Holds no per-request state,
/// so any lifetime (scoped or singleton) works; needs <c>AddHttpContextAccessor()</c>.
/// </summary>
public sealed class AuditLogger : IAuditLogger
{
    // Column lengths of the AuditLog table (Migrations/AddAuditLog.cs).
    private const int UserNameLength = 256;
    private const int ActionLength = 64;
    private const int TargetLength = 256;
    private const int DetailsLength = 2000;
    private const int IpAddressLength = 64;

    private const string UnknownUser = "(unknown)";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<AuditLogger> _logger;

    public AuditLogger(
        IServiceScopeFactory scopeFactory,
        IHttpContextAccessor httpContextAccessor,
        ILogger<AuditLogger> logger)
    {
        _scopeFactory = scopeFactory;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    public async Task LogAsync(string action, string? target = null, string? details = null,
        bool success = true, string? overrideUserName = null)
    {
        try
        {
            var http = _httpContextAccessor.HttpContext;

            var userName = !string.IsNullOrWhiteSpace(overrideUserName)
                ? overrideUserName.Trim()
                : http?.User?.Identity?.Name is { Length: > 0 } name ? name : UnknownUser;

            var ip = http?.Connection.RemoteIpAddress;
            if (ip is { IsIPv4MappedToIPv6: true }) ip = ip.MapToIPv4();

            var entry = new AuditLogEntry
            {
                Timestamp = DateTime.UtcNow,
                UserName = Cut(userName, UserNameLength)!,
                Action = Cut(action ?? string.Empty, ActionLength)!,
                Target = Cut(target, TargetLength),
                Details = Cut(details, DetailsLength),
                IpAddress = Cut(ip?.ToString(), IpAddressLength),
                Success = success,
            };

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
            context.AuditLog.Add(entry);
            await context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not write the audit log entry {Action} (target {Target}, success {Success}).",
                action, target, success);
        }
    }

    /// <summary>
    /// Cuts to the column length (UTF-16 code units, which is what nvarchar counts), without
    /// leaving half of a surrogate pair at the end.
    /// </summary>
    private static string? Cut(string? value, int maxLength)
    {
        if (value is null || value.Length <= maxLength) return value;
        var length = char.IsHighSurrogate(value[maxLength - 1]) ? maxLength - 1 : maxLength;
        return value[..length];
    }
}
