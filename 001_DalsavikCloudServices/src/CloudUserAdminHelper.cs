/*
 * Static helpers for cloud user roles. One promotes qualifying self-registered users to Admin
 * through the Identity UserManager. The other copies a user's current admin flag onto an existing
 * bearer session.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Data;
using Dalsavik.Cloud.Services;

namespace Dalsavik.Cloud.Services;

public static class CloudUserAdminHelper
{
    /// <summary>
    /// Promotes a self-registered web user without a <see cref="CloudUser.OwnerUserId"/> to Admin.
    /// </summary>
    public static async Task<CloudUser> EnsureSelfRegistrationAdminAsync(
        UserManager<CloudUser> users,
        CloudUser user,
        ILogger? log = null)
    {
        // Users who are already top-level admins, or who have an owner, are returned unchanged
        // without a write.
        if (user.IsAdmin && string.IsNullOrWhiteSpace(user.OwnerUserId))
            return user;

        if (!string.IsNullOrWhiteSpace(user.OwnerUserId))
            return user; // Operator under a license owner

        if (user.IsAdmin)
        {
            user.OwnerUserId = null;
            await users.UpdateAsync(user);
            return user;
        }

        // Only users whose LicenseRenewedBy equals self-registration, compared case-insensitively,
        // are promoted; a blank owner value is normalized to null.
        if (!string.Equals(user.LicenseRenewedBy, "self-registration", StringComparison.OrdinalIgnoreCase))
            return user;

        user.IsAdmin = true;
        user.OwnerUserId = null;
        await users.UpdateAsync(user);
        log?.LogInformation(
            "[Auth] Promoted self-registered cloud user '{Email}' to Admin.",
            user.Email);
        return user;
    }

    public static void SyncBearerSessionRole(
        CloudSessionService sessions,
        string? token,
        CloudUser user)
    {
        if (token is null)
            return;
        // GetSession may restore an agent session from the database; an expired or unknown token
        // ends the sync.
        var session = sessions.GetSession(token);
        if (session is null)
            return;
        var role = user.IsAdmin ? "Admin" : "Operator";
        // UpdateSessionRole runs only when the role string differs, and it changes only the cached
        // session.
        if (role != session.Role)
            sessions.UpdateSessionRole(token, user.IsAdmin);
    }
}
