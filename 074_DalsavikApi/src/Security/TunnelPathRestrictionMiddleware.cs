using Microsoft.AspNetCore.Http;

namespace Dalsavik.Api.Security;

/// <summary>
/// Blocks public tunnel requests (Cloudflare supplies <c>CF-Connecting-IP</c>) from reaching
/// anything except the shared-portal route family and static-asset bootstrap needed to render it.
/// Prevents admin endpoints, the log viewer, and any authenticated route from being pinged at
/// random independently of the individual controllers' own access checks.
/// 
/// Allowlist (intentionally narrow):
/// - /api/shared/*   → tunnel-resolve, operator-register, operator portal data (all bearer-token or link-token gated)
/// - /shared/*       → SPA client-side route for shared goal links
/// - /assets/*       → JS/CSS bundles and any other emitted static assets
/// - /index.html     → initial HTML shell load
/// - /               → SPA entry point (resolves to index.html above)
/// 
/// Any other path returns 404 without calling next — the application cannot be reached
/// from the internet outside these explicitly-listed prefixes.
/// </summary>
public sealed class TunnelPathRestrictionMiddleware
{
    private readonly RequestDelegate _next;

    public TunnelPathRestrictionMiddleware(RequestDelegate next) => _next = next;

    public Task InvokeAsync(HttpContext context)
    {
        // Only requests carrying this header are filtered. Requests without it pass through
        // unchanged.
        if (context.Request.Headers.ContainsKey("CF-Connecting-IP"))
        {
            // A null path becomes empty, matches nothing below and gets 404.
            var path = context.Request.Path.Value ?? string.Empty;
            // Prefixes need the trailing slash, so a bare "/api/shared" is rejected. "/" and
            // "/index.html" must match exactly.
            var allowed =
                path.StartsWith("/api/shared/", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("/shared/",     StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("/assets/",     StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/index.html",      StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/",                StringComparison.OrdinalIgnoreCase);

            if (!allowed)
            {
                // Returns without calling _next, so no later middleware runs and the body stays
                // empty.
                context.Response.StatusCode = 404;
                return Task.CompletedTask;
            }
        }

        return _next(context);
    }
}
