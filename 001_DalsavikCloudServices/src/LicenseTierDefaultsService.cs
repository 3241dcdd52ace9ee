/*
 * Stores per-tier license defaults in the database and applies them to user records.
 * EnsureSeededAsync inserts three tiers only when the table is empty, and GetAsync normalizes a
 * tier name before a key lookup. ResolveMaxAgentsAsync and the two Apply methods read those rows
 * and fall back to built-in values when a row or field is missing. The Apply methods only set
 * properties on the given user and never call SaveChangesAsync, so the caller must save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Data;

namespace Dalsavik.Cloud.Services;

public sealed class LicenseTierDefaultsService
{
    private readonly DalsavikCloudDbContext _db;
    private readonly ILogger<LicenseTierDefaultsService> _log;

    public LicenseTierDefaultsService(
        DalsavikCloudDbContext db,
        ILogger<LicenseTierDefaultsService> log) =>
        (_db, _log) = (db, log);

    public async Task EnsureSeededAsync()
    {
        // Any existing row skips seeding entirely, so a partial or edited table is never completed
        // or overwritten.
        if (await _db.LicenseTierDefaults.AnyAsync())
            return;

        // Enterprise gets a null agent limit, which ResolveMaxAgentsAsync treats as "no database
        // value" and so falls through to TierLimits.
        _db.LicenseTierDefaults.AddRange(
            new LicenseTierDefault
            {
                TierId = "Free",
                Label = "Free",
                DefaultMaxAgents = 3,
                DefaultTermYears = 1
            },
            new LicenseTierDefault
            {
                TierId = "Pro",
                Label = "Professional",
                DefaultMaxAgents = 25,
                DefaultTermYears = 1
            },
            new LicenseTierDefault
            {
                TierId = "Enterprise",
                Label = "Enterprise",
                DefaultMaxAgents = null,
                DefaultTermYears = 1
            });

        await _db.SaveChangesAsync();
        _log.LogInformation("[License] Seeded default tier limits.");
    }

    public async Task<LicenseTierDefault?> GetAsync(string? tier)
    {
        var normalized = LicenseTiers.Normalize(tier);
        // FindAsync looks up by primary key, so the normalized name must equal the stored key
        // exactly.
        return await _db.LicenseTierDefaults.FindAsync(normalized);
    }

    public async Task<IReadOnlyList<LicenseTierDefault>> GetAllAsync() =>
        await _db.LicenseTierDefaults.OrderBy(t => t.TierId).ToListAsync();

    /// <summary>
    /// Precedence is override, then database default, then TierLimits; for example "Enterprise"
    /// with no override finds a null DefaultMaxAgents and returns TierLimits.GetMaxInstances for
    /// that tier.
    /// </summary>
    public async Task<int> ResolveMaxAgentsAsync(string? tier, int? userOverride = null)
    {
        if (userOverride.HasValue)
            return userOverride.Value;

        var def = await GetAsync(tier);
        if (def?.DefaultMaxAgents is { } fromDb)
            return fromDb;

        return TierLimits.GetMaxInstances(LicenseTiers.Normalize(tier), null);
    }

    public async Task ApplyNewSelfRegistrationAsync(CloudUser user, string? tier)
    {
        var normalized = LicenseTiers.Normalize(tier);
        var def = await GetAsync(normalized);

        user.LicenseTier = normalized;
        // The term comes from the tier row, defaulting to one year when the row is missing.
        user.LicenseExpiresAt = DateTime.UtcNow.AddYears(def?.DefaultTermYears ?? 1);
        user.LicenseRenewedAt = DateTime.UtcNow;
        user.LicenseRenewedBy = "self-registration";
        user.MaxInstances = null;
        // Tiers needing approval end up Pending with reason "Registration"; others are Approved
        // with no reason.
        user.LicenseApprovalStatus = LicenseTiers.RequiresAdminApproval(normalized)
            ? "Pending"
            : "Approved";
        user.LicensePendingReason = LicenseTiers.RequiresAdminApproval(normalized)
            ? "Registration"
            : null;
        // A self-registered user becomes admin of their own account and has no owner.
        user.IsAdmin = true;
        user.OwnerUserId = null;
    }

    public async Task ApplyInternalUserDefaultsAsync(CloudUser user)
    {
        // Internal users are always Free whatever tier was requested; unlike self-registration,
        // OwnerUserId and LicenseRenewedAt are left untouched.
        var freeDefault = await GetAsync("Free");

        user.LicenseTier = "Free";
        user.LicenseExpiresAt = DateTime.UtcNow.AddYears(freeDefault?.DefaultTermYears ?? 1);
        user.LicenseApprovalStatus = "Approved";
        user.LicensePendingReason = null;
        user.MaxInstances = null;
        user.LicenseRenewedBy = "admin-internal";
        user.IsAdmin = false;
    }
}
