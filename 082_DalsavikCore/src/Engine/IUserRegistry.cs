namespace Dalsavik.Core.Engine;

public interface IUserRegistry
{
    /// <summary>
    /// Returns null when no user has the given id.
    /// </summary>
    Task<User?>              GetUserAsync(string userId);
    /// <summary>Resolves a user by email address (case-insensitive). Returns null when no match exists.
    /// Used at the MCP edge where agents may attribute Supervisor-only actions (approve / arm /
    /// resolve_deviation) to a human by their email rather than opaque username.</summary>
    Task<User?>              GetUserByEmailAsync(string email);
    Task<IReadOnlyList<User>> GetAllUsersAsync();
    /// <summary>
    /// Returns every user that holds exactly the given role.
    /// </summary>
    Task<IReadOnlyList<User>> GetByRoleAsync(UserRole role);
    /// <summary>
    /// Creates a user with an optional initial password hash in the same transaction.
    /// </summary>
    Task<User>               CreateUserAsync(User user, string? initialPasswordHash = null);
    /// <summary>
    /// Disabling can be reversed through ReactivateUserAsync.
    /// </summary>
    Task                     DisableUserAsync(string userId);
    Task                     ReactivateUserAsync(string userId);
    /// <summary>
    /// Stored sessions also cache the role, so they need a matching update through the session
    /// service for the change to show up on live sessions.
    /// </summary>
    Task                     UpdateRoleAsync(string userId, UserRole newRole);

    /// <summary>
    /// Validates <paramref name="password"/> against the stored hash for <paramref name="userId"/>.
    /// Returns the user record when successful; null on failure. Inactive users
    /// and built-in system actors always return null.
    /// </summary>
    Task<User?>              ValidateCredentialsAsync(string userId, string password);

    /// <summary>End-user self-service password change. Does not clear <see cref="User.MustChangePassword"/>;
    /// implementations should leave must-change set explicitly via a separate API.</summary>
    Task                     ChangePasswordAsync(string userId, string newPasswordHash);

    /// <summary>Admin resets a credential (e.g. emergency recovery); may mirror <see cref="ChangePasswordAsync"/>.</summary>
    Task                     AdminSetPasswordAsync(string userId, string passwordHash);

    /// <summary>Admin-only flag: forces the user through the change-password flow on next login.</summary>
    Task                     SetMustChangePasswordAsync(string userId, bool value);

    /// <summary>
    /// Updates the license approval status for a user (Pending, Approved, Blocked, Revoked).
    /// Optionally assigns a licence tier on approval.
    /// Called by POST /api/license/user-status from the Platform Admin.
    /// </summary>
    Task SetLicenseApprovalAsync(string userId, string status, string? licenseTier = null);

    /// <summary>
    /// Partial update of license state written by the Platform Admin on approval, revoke, or resume.
    /// Null parameters leave the existing value unchanged.
    /// Called by LicensingEndpoints after a successful PA call.
    /// </summary>
    Task UpdateLicenseStateAsync(
        string    userId,
        string?   approvalStatus = null,
        string?   licenseTier    = null,
        string?   pendingReason  = null,
        DateTime? expiresAt      = null,
        bool?     isActive       = null);

    /// <summary>
    /// Reports whether an admin account has already been set up.
    /// </summary>
    Task<bool>               HasBootstrappedAdminAsync();

    /// <summary>
    /// Returns all users who share the same account as <paramref name="accountOwnerId"/>:
    /// the account owner themselves plus every user whose AccountOwnerId equals that owner.
    /// Used by the My Account page to show the account roster.
    /// </summary>
    Task<IReadOnlyList<User>> GetAccountMembersAsync(string accountOwnerId);
}
