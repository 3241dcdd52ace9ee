using Microsoft.AspNetCore.Http;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Services;

/// <summary>Who is calling, and which runtime agents that caller's account may control.</summary>
public static class AccountAccess
{
    /// <summary>The user behind the request's Bearer session, or null without a valid session.</summary>
    public static async Task<User?> TryGetSessionUserAsync(HttpContext context, IUserSessionService sessions, IUserRegistry users)
    {
        var token = BearerAuthHelper.TryExtractBearerToken(context.Request.Headers.Authorization.ToString());
        var session = string.IsNullOrWhiteSpace(token) ? null : sessions.GetSession(token);
        if (session is null) return null;
        return await users.GetUserAsync(session.UserId)
               ?? new User { UserId = session.UserId, DisplayName = session.DisplayName, Role = session.Role };
    }

    /// <summary>The account owner id agents are registered under (team members share their owner's).</summary>
    public static async Task<string?> ResolveRegistryOwnerIdAsync(HttpContext context, IUserSessionService sessions, IUserRegistry users)
    {
        var user = await TryGetSessionUserAsync(context, sessions, users);
        return user is null ? null : UserAccountRules.ResolveAccountOwnerId(user);
    }

    /// <summary>
    /// Admins control every agent; others only agents registered under their account. With no
    /// local agent there is nothing local to protect.
    /// </summary>
    public static bool CanControlAgent(User user, RuntimeAgentInfo? agent)
    {
        if (agent is null || user.Role == UserRole.Admin) return true;
        var owner = agent.OwnerId?.Trim();
        if (string.IsNullOrEmpty(owner)) return false;
        return string.Equals(owner, UserAccountRules.ResolveAccountOwnerId(user), StringComparison.OrdinalIgnoreCase)
               || string.Equals(owner, user.UserId, StringComparison.OrdinalIgnoreCase)
               || string.Equals(owner, user.Email, StringComparison.OrdinalIgnoreCase);
    }
}
