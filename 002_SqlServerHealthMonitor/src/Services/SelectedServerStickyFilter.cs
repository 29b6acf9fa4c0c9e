using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Keep a selected-server id (any page model exposing a public string <c>SelectedServerId</c> property) sticky across
/// the report pages via a cookie. When a report handler's model has a null <c>SelectedServerId</c> on a plain GET (no
/// query / form value), the filter hydrates the cookie value in instead of leaving it unset. As soon as the user changes
/// the dropdown, the model will be non-null and the cookie is rewritten to match — no further action needed.
/// </summary>
public sealed class SelectedServerStickyFilter : IAsyncPageFilter
{
    public const string CookieName = "ssm_selected_server";
    private const string PropertyName = "SelectedServerId";
    private static readonly TimeSpan CookieLifetime = TimeSpan.FromDays(30);
    /// <summary>
    /// One entry per page model type, including null results, so reflection runs once per type.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo?> PropertyCache = new();

    public Task OnPageHandlerSelectionAsync(PageHandlerSelectedContext context) => Task.CompletedTask;

    public async Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        var handler = context.HandlerInstance;
        if (handler is not null)
        {
            var prop = GetSelectedServerIdProperty(handler.GetType());
            if (prop is not null)
            {
                ApplyStickySelection(context.HttpContext, handler, prop);
            }
        }

        // The model is filled in before the handler runs, so the handler sees the remembered id.
        await next();
    }

    private static PropertyInfo? GetSelectedServerIdProperty(Type handlerType) =>
        PropertyCache.GetOrAdd(handlerType, t =>
        {
            var p = t.GetProperty(PropertyName, BindingFlags.Public | BindingFlags.Instance);
            // Anything other than a readable, writable string property caches as null, so that
            // page type is skipped on every later request.
            return p is not null && p.PropertyType == typeof(string) && p.CanRead && p.CanWrite ? p : null;
        });

    private static void ApplyStickySelection(HttpContext http, object model, PropertyInfo prop)
    {
        // An empty string counts as no selection here; the query and form checks below decide
        // whether it was an explicit "all servers" choice.
        var current = prop.GetValue(model) as string;
        if (!string.IsNullOrEmpty(current))
        {
            WriteCookie(http, current);
            return;
        }

        // Only apply the cookie when the query (GET) or form body has no explicit SelectedServerId.
        // A user who picked "(all servers)" posts selectedServerId=""
        // and we don't want that blank value to fall through to the cookie.
        var queryHasIt = http.Request.Query.ContainsKey(PropertyName);
        // Request.Form is read only when the content type is a form; reading it otherwise throws.
        var formHasIt = http.Request.HasFormContentType && http.Request.Form.ContainsKey(PropertyName);
        if (queryHasIt || formHasIt)
        {
            // An explicit blank choice clears the remembered server.
            if (http.Request.Cookies.ContainsKey(CookieName))
            {
                http.Response.Cookies.Delete(CookieName, new CookieOptions { Path = "/" });
            }
            return;
        }

        // An empty cookie value is ignored, leaving the model's property null.
        if (http.Request.Cookies.TryGetValue(CookieName, out var saved) && !string.IsNullOrEmpty(saved))
        {
            prop.SetValue(model, saved);
        }
    }

    private static void WriteCookie(HttpContext http, string value)
    {
        // The cookie is only re-sent when its value differs, so a stable selection does not extend
        // the 30-day expiry; it runs out 30 days after the last change.
        if (http.Request.Cookies.TryGetValue(CookieName, out var existing) && existing == value) return;

        http.Response.Cookies.Append(CookieName, value, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Lax,
            Secure = http.Request.IsHttps,
            Path = "/",
            Expires = DateTimeOffset.UtcNow.Add(CookieLifetime),
            IsEssential = true
        });
    }
}
