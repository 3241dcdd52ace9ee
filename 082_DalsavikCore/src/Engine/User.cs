namespace Dalsavik.Core.Engine;

/// <summary>
/// Account row; licence fields drive the local access gate.
/// </summary>
public sealed class User
{
    /// <summary>
    /// Primary login identifier; for self-registered accounts this equals the lowercased email.
    /// </summary>
    public string UserId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Account email address.</summary>
    public string? Email { get; set; }
    /// <summary>
    /// Null or whitespace means the row owns its account; any other value is the owning account's
    /// UserId.
    /// </summary>
    public string? OwnerUserId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// New users default to Operator, so IsAccountOwner is false until the role is raised to Admin.
    /// </summary>
    public UserRole Role { get; set; } = UserRole.Operator;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastLoginAt { get; set; }

    /// <summary>
    /// Null when no password has been set for the row.
    /// </summary>
    public string? PasswordHash { get; set; }
    public bool MustChangePassword { get; set; }

    // ── License ───────────────────────────────────────────────────────────────
    public string LicenseTier { get; set; } = "Free";
    /// <summary>Approved / Pending / Rejected — gates local access on Professional+ accounts.</summary>
    public string LicenseApprovalStatus { get; set; } = "Approved";
    /// <summary>Why an account is Pending — "Registration" / "Renewal" / "Change" / null (legacy direct pending). Renewal and Change keep the current licence usable until the requested tier is approved.</summary>
    public string? LicensePendingReason { get; set; }
    /// <summary>The tier an in-flight Change request is asking for; LicenseTier stays at the current tier until approval.</summary>
    public string? LicenseRequestedTier { get; set; }
    /// <summary>
    /// Defaults to one year from construction, so a newly built user has a valid licence.
    /// </summary>
    public DateTime LicenseExpiresAt { get; set; } = DateTime.UtcNow.AddYears(1);
    /// <summary>
    /// Recomputed on every read against the current UTC time; the expiry instant itself already
    /// counts as expired.
    /// </summary>
    public bool IsLicenseValid => LicenseExpiresAt > DateTime.UtcNow;

    /// <summary>
    /// Whether this user may use the application at all.
    /// Rejected accounts are blocked regardless of expiry.
    /// Pending accounts are blocked unless the pending reason is a renewal or plan change
    /// and the current licence is still valid.
    /// All other accounts are allowed unless the licence has expired.
    /// </summary>
    public bool CanUseApplication =>
        LocalLicenseGate.CanUseApplication(this);
}

/// <summary>
/// Account-model taxonomy: every account has at most one OWNER — an account whose
/// OwnerUserId is null. Team members are plain rows with OwnerUserId set to their owner's
/// UserId. UserId "admin" is the reserved pre-seeded admin.
///
/// Where existing code reads OwnerUserId as the OWNING ACCOUNT's key, use
/// <see cref="ResolveAccountOwnerId(User)"/> instead: it also yields the owner's own UserId for
/// standalone users / owners whose OwnerUserId is unset, keeping those paths working.
/// </summary>
public static class UserAccountRules
{
    /// <summary>
    /// True if this account was created through the sign-up form (userId is the email),
    /// not a team invitation: not the reserved admin, no owning account, and a UserId
    /// equal (case-insensitively) to the Email.
    /// </summary>
    public static bool IsSelfRegistered(User user) =>
        user.UserId != "admin"
        && string.IsNullOrWhiteSpace(user.OwnerUserId)
        && !string.IsNullOrWhiteSpace(user.Email)
        && user.UserId.Equals(user.Email, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True if this row has no owning account above it and its Role is Admin.
    /// </summary>
    public static bool IsAccountOwner(User user) =>
        string.IsNullOrWhiteSpace(user.OwnerUserId) && user.Role == UserRole.Admin;

    /// <summary>
    /// True if this row is a member of somebody else's account (role-agnostic): it has an
    /// owning account above it.
    /// </summary>
    public static bool IsTeamMember(User user) =>
        !string.IsNullOrWhiteSpace(user.OwnerUserId);

    /// <summary>
    /// The key this row uses to reference its owning account — OwnerUserId for a team
    /// member, the row's own UserId otherwise (account owners and standalone users:
    /// null OwnerUserId, or "" which legacy rows carry — a team member must never be
    /// keyed under "").
    /// </summary>
    public static string ResolveAccountOwnerId(User user) =>
        !string.IsNullOrWhiteSpace(user.OwnerUserId)
            ? user.OwnerUserId!
            : user.UserId;

    /// <summary>
    /// Same rule for callers who hold the raw (userId, ownerUserId) pair.
    /// </summary>
    public static string ResolveAccountOwnerId(string userId, string? ownerUserId) =>
        !string.IsNullOrWhiteSpace(ownerUserId)
            ? ownerUserId!
            : userId;
}
