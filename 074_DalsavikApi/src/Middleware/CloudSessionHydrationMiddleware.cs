using Dalsavik.Api.Engine;
using Dalsavik.Api.Services.Cloud;
using Dalsavik.Core.Engine;
using System.Net.Http;

namespace Dalsavik.Api.Middleware;

/// <summary>
/// Re-hydrates a mirrored cloud session that has been lost locally (e.g. after a
/// restart, or when the user signed in straight to the cloud instead of locally).
///
/// The cloud is the single auth authority, so a valid cloud token should always
/// resolve to a local session. This is a safety net for the case where the
/// session is present on the cloud but absent locally.
///
/// Only adds an HTTP call on a local cache miss for a bearer token.
/// </summary>
public sealed class CloudSessionHydrationMiddleware
{
    private readonly RequestDelegate _next;

    public CloudSessionHydrationMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(
        HttpContext context,
        IUserSessionService sessions,
        IUserRegistry users,
        CloudAuthClient cloud,
        ILogger<CloudSessionHydrationMiddleware> log)
    {
        // Only mirroring sessions carry a cloud token, and only mirroring registries
        // know how to adopt an identity. Anything else is passed straight through.
        if (sessions is CloudMirroredSessionService mirrored &&
            users is CloudMirroredUserRegistry roster)
        {
            // A missing or non-bearer header yields no token, and the request passes straight on.
            var token = BearerAuthHelper.TryExtractBearerToken(context.Request.Headers.Authorization.ToString());

            // The cloud is called only on a local miss, so a known token never costs a round trip.
            if (!string.IsNullOrWhiteSpace(token) && mirrored.GetSession(token) is null)
            {
                try
                {
                    // Body is read with ! after Ok, so Adopt relies on a successful reply carrying
                    // a body.
                    var me = await cloud.ForwardAsync(HttpMethod.Get, "/api/auth/me", null, token);
                    if (me.Ok)
                    {
                        // Mirrors a session keyed by this token and caches the
                        // identity that was authenticated.
                        CloudAuthMirror.Adopt(mirrored, roster, me.Body!, token);
                    }
                    // A non-ok result (bad token, cloud down) just falls through:
                    // the inner authenticators will 401 as before.
                }
                catch (Exception ex)
                {
                    // Cloud unreachable — do not block the request. The normal 401
                    // path applies, but the cause is recorded here, not swallowed.
                    log.LogDebug(ex, "[CloudSessionHydration] Could not re-hydrate session.");
                }
            }
        }

        // This is reached whether hydration succeeded, failed or was skipped. This middleware
        // never ends a request itself.
        await _next(context);
    }
}
