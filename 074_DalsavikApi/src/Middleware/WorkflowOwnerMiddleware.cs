/*
 * Sets the workflow owner for the current request and always clears it when the request ends. The
 * owner is left unset when there is no bearer token or no matching session.
 */
using Dalsavik.Api.Data;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Middleware;

/// <summary>
/// Sets <see cref="WorkflowOwnerContext.OwnerUserId"/> per request from the authenticated session
/// so EF Core global query filters can apply multi-tenant scoping.
/// </summary>
public sealed class WorkflowOwnerMiddleware
{
    private readonly RequestDelegate _next;

    public WorkflowOwnerMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(
        HttpContext context,
        IUserSessionService sessions,
        IUserRegistry users)
    {
        var authHeader = context.Request.Headers.Authorization.FirstOrDefault();

        if (authHeader?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true)
        {
            var token   = authHeader["Bearer ".Length..].Trim();
            var session = sessions.GetSession(token);

            if (session is not null)
            {
                var user = await users.GetUserAsync(session.UserId);
                // When the registry has the user, the account owner id is resolved from it.
                // Otherwise the session's own user id is used.
                WorkflowOwnerContext.OwnerUserId = user is not null
                    ? UserAccountRules.ResolveAccountOwnerId(user)
                    : session.UserId;
            }
        }

        try
        {
            await _next(context);
        }
        finally
        {
            // Runs in finally so the owner id is reset even when a later handler throws.
            WorkflowOwnerContext.OwnerUserId = null;
        }
    }
}
