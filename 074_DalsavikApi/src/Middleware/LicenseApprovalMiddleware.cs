/*
 * Blocks signed-in local users whose license is revoked or awaiting approval from using API
 * routes, answering with 403 and a JSON reason. A request passes through untouched when its path
 * is outside /api/, matches a bypass prefix, carries no bearer token, or has a token that maps to
 * no session. Those cases are left to the rest of the pipeline.
 */
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Middleware;

/// <summary>
/// Blocks authenticated API use for local users who are license-revoked or
/// pending cloud approval. Login/registration/auth bootstrap remain reachable.
/// </summary>
public sealed class LicenseApprovalMiddleware
{
    private readonly RequestDelegate _next;

    /// <summary>
    /// Matching is a case-insensitive StartsWith, so "/api/auth/external/" covers every route
    /// beneath it. "/healthz", "/swagger" and "/hubs/" already pass the /api/ check on their own.
    /// </summary>
    private static readonly string[] BypassPrefixes =
    [
        "/api/auth/login",
        "/api/auth/register",
        "/api/auth/register-external",
        "/api/auth/renew-license",
        "/api/auth/setup",
        "/healthz",
        "/api/auth/registration-status",
        "/api/auth/providers",
        "/api/auth/external/",
        "/api/cloud/status",
        "/api/cloud/health",
        "/api/cloud/auth-providers",
        "/swagger",
        "/hubs/",
    ];

    public LicenseApprovalMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(
        HttpContext context,
        IUserSessionService sessions,
        IUserRegistry users)
    {
        var path = context.Request.Path.Value ?? "";
        if (!path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
            || BypassPrefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
        {
            await _next(context);
            return;
        }

        var token = ExtractToken(context.Request);
        if (token is null)
        {
            await _next(context);
            return;
        }

        var session = sessions.GetSession(token);
        if (session is null)
        {
            await _next(context);
            return;
        }

        // If the session's user is not found in the registry, the request is let through rather
        // than blocked.
        var user = await users.GetUserAsync(session.UserId);
        if (user is not null && !LocalLicenseGate.CanUseApplication(user))
        {
            var reason = LocalLicenseGate.GetBlockReason(user);
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "application/json";
            // licenseRevoked is the inverse of IsLicenseValid, which lets the client tell a
            // revoked license apart from one that is only pending.
            await context.Response.WriteAsJsonAsync(new
            {
                error = reason,
                status = user.LicenseApprovalStatus,
                licenseRevoked = !user.IsLicenseValid,
                pendingReason = user.LicensePendingReason,
            });
            return;
        }

        await _next(context);
    }

    /// <summary>
    /// Reads only the first Authorization value. The "Bearer " scheme is matched
    /// case-insensitively, and any other scheme yields null.
    /// </summary>
    private static string? ExtractToken(HttpRequest request)
    {
        var auth = request.Headers.Authorization.FirstOrDefault();
        if (auth is null)
        {
            return null;
        }

        if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return auth["Bearer ".Length..].Trim();
        }

        return null;
    }
}
