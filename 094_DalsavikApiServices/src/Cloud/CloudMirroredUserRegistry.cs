/*
 * Mirrors cloud-owned users in memory, in a concurrent dictionary keyed by user id, and serves the
 * IUserRegistry queries from it. Entries arrive through Upsert, through UpsertFromAuthJson, which
 * merges a sign-in response into any existing entry, and through ReplaceRoster, which swaps in a
 * whole list. The role, active and license setters change only users already present and do
 * nothing for unknown ids. The credential and password methods throw NotSupportedException, whose
 * messages say the cloud handles them.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Services.Cloud;

/// <summary>
/// On-prem read-only in-memory mirror of cloud-owned users on a cloud-paired node.
/// Populated from cloud auth responses and roster updates.
/// </summary>
public sealed class CloudMirroredUserRegistry : IUserRegistry
{
    /// <summary>
    /// Keys ignore case, so "ABC" and "abc" share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, User> _byId =
        new(StringComparer.OrdinalIgnoreCase);

    public void Upsert(User user)
    {
        // A user with a blank id is dropped without error. Otherwise the stored entry is replaced
        // whole, not merged.
        if (string.IsNullOrWhiteSpace(user.UserId)) return;
        _byId[user.UserId] = user;
    }

    public void UpsertFromAuthJson(JsonElement body)
    {
        // GetString yields null for absent or non-string members, so a numeric userId makes this
        // call do nothing.
        var userId = GetString(body, "userId");
        if (string.IsNullOrWhiteSpace(userId)) return;

        var roleRaw = GetString(body, "role") ?? "Operator";
        // A numeric string outside the enum, such as "99", parses but is not defined, so it falls
        // back to Operator or Admin by name. When parsing fails, role holds the enum's default
        // value, and the fallback runs only if that value is undefined.
        Enum.TryParse<UserRole>(roleRaw, ignoreCase: true, out var role);
        if (!Enum.IsDefined(role))
            role = string.Equals(roleRaw, "Admin", StringComparison.OrdinalIgnoreCase)
                ? UserRole.Admin
                : UserRole.Operator;

        // An existing entry is changed in place, so objects already returned by the read methods
        // see the update.
        var user = _byId.TryGetValue(userId, out var existing)
            ? existing
            : new User { UserId = userId };

        user.UserId = userId;
        // A missing displayName keeps the stored name, or the user id for a new user. Email and
        // owner likewise keep their earlier values.
        user.DisplayName = GetString(body, "displayName") ?? user.DisplayName ?? userId;
        user.Email = GetString(body, "email") ?? user.Email;
        user.OwnerUserId = GetString(body, "ownerUserId") ?? user.OwnerUserId;
        user.Role = role;
        // Each sign-in marks the user active and resets MustChangePassword, which is set only by a
        // JSON literal true. A missing member, or "true" as a string, clears it.
        user.IsActive = true;
        user.MustChangePassword = body.TryGetProperty("mustChangePassword", out var mcp)
            && mcp.ValueKind == JsonValueKind.True;

        // License fields are overwritten only by non-blank strings, so a response without them
        // leaves the earlier values in place.
        var licenseTier = GetString(body, "licenseTier");
        if (!string.IsNullOrWhiteSpace(licenseTier)) user.LicenseTier = licenseTier;

        var approval = GetString(body, "licenseApprovalStatus");
        if (!string.IsNullOrWhiteSpace(approval)) user.LicenseApprovalStatus = approval;

        var pendingReason = GetString(body, "licensePendingReason");
        if (!string.IsNullOrWhiteSpace(pendingReason)) user.LicensePendingReason = pendingReason;

        var requested = GetString(body, "licenseRequestedTier");
        if (!string.IsNullOrWhiteSpace(requested)) user.LicenseRequestedTier = requested;

        var raw = GetString(body, "licenseExpiresAt");
        // The expiry is parsed under the current culture and stored as UTC. A value that does not
        // parse keeps the old expiry.
        if (!string.IsNullOrWhiteSpace(raw) && DateTime.TryParse(raw, out var parsed))
            user.LicenseExpiresAt = parsed.ToUniversalTime();

        user.LastLoginAt = DateTime.UtcNow;
        _byId[userId] = user;
    }

    /// <summary>Replace roster from cloud pair/sync (users flow to on-premise here).</summary>
    public void ReplaceRoster(IEnumerable<User> users)
    {
        // Clearing and re-adding is not one atomic step, so concurrent readers can briefly see an
        // empty or partial roster. Users with blank ids are skipped by Upsert.
        _byId.Clear();
        foreach (var user in users)
            Upsert(user);
    }

    public void Remove(string userId)
    {
        if (!string.IsNullOrWhiteSpace(userId))
            _byId.TryRemove(userId, out _);
    }

    public Task<User?> GetUserAsync(string userId) =>
        Task.FromResult(_byId.TryGetValue(userId, out var u) ? u : null);

    /// <summary>
    /// Matches either the email or the user id, ignoring case. When several users match, the first
    /// one found in dictionary enumeration order is returned.
    /// </summary>
    public Task<User?> GetUserByEmailAsync(string email) =>
        Task.FromResult(_byId.Values.FirstOrDefault(u =>
            string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)
            || string.Equals(u.UserId, email, StringComparison.OrdinalIgnoreCase)));

    public Task<IReadOnlyList<User>> GetAllUsersAsync() =>
        Task.FromResult<IReadOnlyList<User>>(_byId.Values.OrderBy(u => u.DisplayName).ToList());

    public Task<IReadOnlyList<User>> GetByRoleAsync(UserRole role) =>
        Task.FromResult<IReadOnlyList<User>>(_byId.Values.Where(u => u.Role == role).ToList());

    /// <summary>
    /// Membership compares ids with ordinal, case-sensitive ==, unlike the dictionary's
    /// case-insensitive key lookup.
    /// </summary>
    public Task<IReadOnlyList<User>> GetAccountMembersAsync(string accountOwnerId) =>
        Task.FromResult<IReadOnlyList<User>>(_byId.Values
            .Where(u => u.UserId == accountOwnerId || u.OwnerUserId == accountOwnerId)
            .OrderBy(u => u.DisplayName)
            .ToList());

    /// <summary>
    /// initialPasswordHash is ignored. A user with a blank id is returned but not stored.
    /// </summary>
    public Task<User> CreateUserAsync(User user, string? initialPasswordHash = null)
    {
        Upsert(user);
        return Task.FromResult(user);
    }

    public Task DisableUserAsync(string userId)
    {
        if (_byId.TryGetValue(userId, out var u)) u.IsActive = false;
        return Task.CompletedTask;
    }

    public Task ReactivateUserAsync(string userId)
    {
        if (_byId.TryGetValue(userId, out var u)) u.IsActive = true;
        return Task.CompletedTask;
    }

    public Task UpdateRoleAsync(string userId, UserRole newRole)
    {
        if (_byId.TryGetValue(userId, out var u)) u.Role = newRole;
        return Task.CompletedTask;
    }

    public Task<User?> ValidateCredentialsAsync(string userId, string password) =>
        throw new NotSupportedException("Credentials are validated by Dalsavik Cloud only.");

    public Task ChangePasswordAsync(string userId, string newPasswordHash) =>
        throw new NotSupportedException("Passwords are managed by Dalsavik Cloud only.");

    public Task AdminSetPasswordAsync(string userId, string passwordHash) =>
        throw new NotSupportedException("Passwords are managed by Dalsavik Cloud only.");

    public Task SetMustChangePasswordAsync(string userId, bool value)
    {
        if (_byId.TryGetValue(userId, out var u)) u.MustChangePassword = value;
        return Task.CompletedTask;
    }

    public Task SetLicenseApprovalAsync(string userId, string status, string? licenseTier = null)
    {
        if (_byId.TryGetValue(userId, out var u))
        {
            u.LicenseApprovalStatus = status;
            if (!string.IsNullOrWhiteSpace(licenseTier)) u.LicenseTier = licenseTier;
        }
        return Task.CompletedTask;
    }

    public Task UpdateLicenseStateAsync(
        string userId,
        string? approvalStatus = null,
        string? licenseTier = null,
        string? pendingReason = null,
        DateTime? expiresAt = null,
        bool? isActive = null)
    {
        // Null arguments leave their fields unchanged. expiresAt is stored as given, without the
        // UTC conversion that UpsertFromAuthJson applies.
        if (!_byId.TryGetValue(userId, out var u)) return Task.CompletedTask;
        if (approvalStatus != null) u.LicenseApprovalStatus = approvalStatus;
        if (licenseTier != null) u.LicenseTier = licenseTier;
        if (pendingReason != null) u.LicensePendingReason = pendingReason;
        if (expiresAt.HasValue) u.LicenseExpiresAt = expiresAt.Value;
        if (isActive.HasValue) u.IsActive = isActive.Value;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Always reports that an admin has been bootstrapped.
    /// </summary>
    public Task<bool> HasBootstrappedAdminAsync() => Task.FromResult(true);

    private static string? GetString(JsonElement body, string name)
    {
        if (!body.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return null;
        return el.GetString();
    }
}
