using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api;

/// <summary>
/// Reusable authorization gate for CRUD endpoints.
/// Resolves the bearer token, fetches the user, and enforces role requirements before
/// the handler body runs. Static class — no DI needed; called directly by handlers.
///
/// Two patterns supported:
///   Exact-roles  (RequiredRoles)  — caller must have one of the listed roles exactly.
///   Minimum-role (MinimumRole)    — caller must satisfy at least the given role level,
///                                   where SystemAdmin ≥ Admin ≥ Teacher ≥ Proctor ≥ Student.
///
/// Usage:
///   var (user, deny) = AuthorizationHelper.Require(Request, sessions, UserRole.Admin);
///   if (deny is not null) return deny;
///   // user is valid and authorized — proceed safely
///
///   var (user, deny) = AuthorizationHelper.RequireMinimumRole(Request, sessions, UserRole.Teacher);
///   // Teacher, Admin, and SystemAdmin all pass; Student and Proctor do not
/// </summary>
public static class AuthorizationHelper
{
    /// <summary>
    /// Role rank used by <see cref="RequireMinimumRole"/>. Higher rank satisfies a lower requirement.
    /// Student/Viewer(0) &lt; Proctor/Auditor(1) &lt; Teacher/Operator(2) &lt; Supervisor(3) &lt; Admin/SystemAdmin(4)
    /// </summary>
    private static readonly IReadOnlyDictionary<UserRole, int> RoleRank = new Dictionary<UserRole, int>
    {
        [UserRole.Student]     = 0,
        [UserRole.Proctor]     = 1,
        [UserRole.Teacher]     = 2,
        [UserRole.Supervisor]  = 3,
        [UserRole.SystemAdmin] = 4,
    };

    /// <summary>
    /// Validates the request token and checks the caller holds at least one of the
    /// supplied roles.  If no roles are supplied any authenticated caller passes.
    ///
    /// Returns (user, null) when authorized — the user's role and identity come from the
    /// server-side session / registry, never from the request body.
    /// Returns (null, errorResult) when unauthorized or forbidden — return errorResult directly.
    /// </summary>
    public static (User? user, IActionResult? denied) Require(
        HttpRequest            request,
        IUserSessionService    sessions,
        params UserRole[]      requiredRoles)
    {
        string? token = ExtractToken(request);
        if (token is null)
            return (null, Unauthorized("Authentication required. Supply a Bearer token in the Authorization header."));

        UserSession? session = sessions.GetSession(token);
        if (session is null)
            return (null, Unauthorized("Session expired or invalid. Please log in again."));

        // Only the role stored in the session is checked here, so registry changes made after
        // login are seen only through the async variants.
        return Authorize(session, requiredRoles, null);
    }

    /// <summary>
    /// Validates the request token and checks that the caller holds
    /// <paramref name="minimumRole"/> or higher.
    /// SystemAdmin ≥ Admin ≥ Teacher ≥ Proctor ≥ Student.
    ///
    /// Returns (user, null) when authorized; (null, errorResult) when denied.
    /// </summary>
    public static (User? user, IActionResult? denied) RequireMinimumRole(
        HttpRequest            request,
        IUserSessionService    sessions,
        UserRole               minimumRole)
    {
        string? token = ExtractToken(request);
        if (token is null)
            return (null, Unauthorized("Authentication required. Supply a Bearer token in the Authorization header."));

        UserSession? session = sessions.GetSession(token);
        if (session is null)
            return (null, Unauthorized("Session expired or invalid. Please log in again."));

        // An empty role list is passed because a non-null minimum role takes precedence in
        // Authorize and the list is never read.
        return Authorize(session, [], minimumRole);
    }

    // ── Async variants that revalidate session role against the user registry ──

    /// <summary>
    /// Async variant of <see cref="Require"/> that fetches the current user from the registry
    /// and syncs the session role if it has changed since the token was issued.
    /// </summary>
    public static async Task<(User? user, IActionResult? denied)> RequireAsync(
        HttpRequest            request,
        IUserSessionService    sessions,
        IUserRegistry          users,
        params UserRole[]      requiredRoles)
    {
        return await RequireCoreAsync(request, sessions, users, requiredRoles, null);
    }

    /// <summary>
    /// Async variant of <see cref="RequireMinimumRole"/> that fetches the current user from the
    /// registry and syncs the session role if it has changed since the token was issued.
    /// </summary>
    public static async Task<(User? user, IActionResult? denied)> RequireMinimumRoleAsync(
        HttpRequest            request,
        IUserSessionService    sessions,
        IUserRegistry          users,
        UserRole               minimumRole)
    {
        return await RequireCoreAsync(request, sessions, users, [], minimumRole);
    }

    // ── Private ──────────────────────────────────────────────────────────────

    private static async Task<(User? user, IActionResult? denied)> RequireCoreAsync(
        HttpRequest            request,
        IUserSessionService    sessions,
        IUserRegistry          users,
        UserRole[]             requiredRoles,
        UserRole?              minimumRole)
    {
        string? token = ExtractToken(request);
        if (token is null)
            return (null, Unauthorized("Authentication required. Supply a Bearer token in the Authorization header."));

        UserSession? session = sessions.GetSession(token);
        if (session is null)
            return (null, Unauthorized("Session expired or invalid. Please log in again."));

        // Fetch the freshest user state from the registry
        User? current = await users.GetUserAsync(session.UserId);
        // A deleted or deactivated account is refused with 401 before any role check, so a live
        // token for that user stops working even though its session still exists.
        if (current is null || !current.IsActive)
            return (null, Unauthorized("Account is no longer active. Please log in again."));

        // The role is synced before Authorize so that a promotion or demotion in the registry
        // takes effect on this request, not only on later ones.
        session = await SyncSessionRole(token, sessions, users, session);

        return Authorize(session, requiredRoles, minimumRole);
    }

    private static async Task<UserSession> SyncSessionRole(
        string              token,
        IUserSessionService sessions,
        IUserRegistry       users,
        UserSession         session)
    {
        User? current = await users.GetUserAsync(session.UserId);

        // The session is returned unchanged when the user is missing, inactive or already holds
        // the same role, so sessions are written only on a real change.
        if (current is null || !current.IsActive || current.Role == session.Role)
            return session;

        // The stored role changed since the token was issued — push the update to the session
        sessions.UpdateSessionRole(token, current.Role);
        // The local copy is also updated because Authorize reads session.Role from this object
        // within the same request.
        session.Role = current.Role;

        return session;
    }

    private static (User? user, IActionResult? denied) Authorize(
        UserSession       session,
        UserRole[]        requiredRoles,
        UserRole?         minimumRole)
    {
        // Minimum-role hierarchical check
        if (minimumRole.HasValue)
        {
            // Ranks are compared, so for example a Proctor (1) asking for Teacher (2) is refused,
            // while an Admin (3) passes.
            if (Rank(session.Role) < Rank(minimumRole.Value))
                return (null, Forbidden(
                    $"{minimumRole.Value} role or higher required. Your current role is {session.Role}.",
                    session.Role.ToString(),
                    minimumRole.Value.ToString() + "+"));
        }
        // Exact-roles check (empty array = any authenticated user)
        else if (requiredRoles.Length > 0 && !requiredRoles.Contains(session.Role))
        {
            // With Teacher and Admin listed, this builds "Teacher or Admin", which is used in the
            // message and in the requiredRole field.
            string required = string.Join(" or ", requiredRoles.Select(r => r.ToString()));
            return (null, Forbidden(
                $"{required} role required. Your current role is {session.Role}.",
                session.Role.ToString(),
                required));
        }

        // The returned user is built from the session and carries only UserId, DisplayName and
        // Role; other fields keep their defaults.
        return (new User
        {
            UserId      = session.UserId,
            DisplayName = session.DisplayName,
            Role        = session.Role
        }, null);
    }

    /// <summary>
    /// A role missing from the table ranks 0, the same as Student, so it meets only a Student
    /// minimum.
    /// </summary>
    private static int Rank(UserRole role) =>
        RoleRank.TryGetValue(role, out int rank) ? rank : 0;

    private static UnauthorizedObjectResult Unauthorized(string error) =>
        new(new { error });

    /// <summary>
    /// This gives a 403 whose body names both the caller's role and the required role.
    /// </summary>
    private static ObjectResult Forbidden(string error, string yourRole, string requiredRole) =>
        new(new { error, yourRole, requiredRole }) { StatusCode = 403 };

    private static string? ExtractToken(HttpRequest request)
    {
        // Only the first Authorization header value is read.
        string? header = request.Headers.Authorization.FirstOrDefault();
        if (header is null) return null;
        // The scheme match ignores case, so "bearer abc " yields "abc"; any other scheme is
        // treated as no token.
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return header["Bearer ".Length..].Trim();
        return null;
    }
}
