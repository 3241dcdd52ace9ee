/*
 * Decides dashboard permissions from the per-request user session stored in HttpContext.Items.
 * When dashboard login is enabled, actions need at least Operator and schedule changes need
 * Administrator. When it is disabled, actions defer to the separate action authorizer and schedule
 * management is always allowed.
 */
using Microsoft.AspNetCore.Http;
using Dalsavik.Core.Engine;
using Dalsavik.Runtime.Security;

namespace Dalsavik.Runtime.Dashboard;

internal static class RuntimeDashboardAccess
{
    /// <summary>
    /// Returns null when the item is absent or holds some other type.
    /// </summary>
    public static RuntimeDashboardUserSession? CurrentUser(HttpContext context) =>
        context.Items.TryGetValue("RuntimeDashboardUserSession", out var session)
            ? session as RuntimeDashboardUserSession
            : null;

    public static bool CanPerformActions(HttpContext context, RuntimeDashboardAuthConfig authConfig, RuntimeDashboardActionAuth actionAuth)
    {
        if (authConfig.Enabled)
            return HasMinimumRole(context, UserRole.Operator);

        return actionAuth.IsAuthorized(context);
    }

    public static bool HasMinimumRole(HttpContext context, UserRole minimum)
    {
        var user = CurrentUser(context);
        return user is not null && RuntimeDashboardAuthService.HasMinimumRole(user.Role, minimum);
    }

    public static bool CanManageSchedule(HttpContext context, RuntimeDashboardAuthConfig authConfig)
    {
        if (!authConfig.Enabled) return true;
        return HasMinimumRole(context, UserRole.Administrator);
    }

    /// <summary>
    /// A signed-in user's display name wins, then their user id. Without a session, the trimmed
    /// form value is used, and a blank one gives null.
    /// </summary>
    public static string? OperatorLabel(HttpContext context, string? formValue)
    {
        var user = CurrentUser(context);
        if (user is not null)
            return string.IsNullOrWhiteSpace(user.DisplayName) ? user.UserId : user.DisplayName;

        return string.IsNullOrWhiteSpace(formValue) ? null : formValue.Trim();
    }
}
