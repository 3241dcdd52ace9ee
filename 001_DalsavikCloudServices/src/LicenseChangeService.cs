/*
 * Lets an account owner see the license tiers and move to another one. GetPlanAsync builds a
 * read-only view: it counts the account's active runtime instances, resolves each tier's maximum,
 * and marks every tier selectable or blocked with a reason. RequestChangeAsync repeats the owner,
 * pending and slot checks. It then either writes the new tier onto the user at once or records a
 * pending "Change" request for admin approval. Both methods share the state kept in
 * LicenseApprovalStatus and LicensePendingReason, so a pending request blocks further changes
 * until it is resolved.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Data;

namespace Dalsavik.Cloud.Services;

/// <summary>
/// License change (up/downgrade) service.
/// • Tiers without admin approval → direct plan change.
/// • All other tiers → admin approval queue ("Change" pending).
/// Downgrades are blocked if the account currently has more active
/// runtime instances than the target tier's allowed maximum.
/// </summary>
public sealed class LicenseChangeService
{
    private readonly UserManager<CloudUser>    _users;
    private readonly DalsavikCloudDbContext      _db;
    private readonly LicenseTierDefaultsService _tierDefaults;
    private readonly EmailService              _email;
    private readonly ILogger<LicenseChangeService> _log;

    public LicenseChangeService(
        UserManager<CloudUser> users,
        DalsavikCloudDbContext   db,
        LicenseTierDefaultsService tierDefaults,
        EmailService           email,
        ILogger<LicenseChangeService> log)
    {
        _users        = users;
        _db           = db;
        _tierDefaults = tierDefaults;
        _email        = email;
        _log          = log;
    }

    public async Task<LicensePlanView> GetPlanAsync(CloudUser user, CancellationToken ct = default)
    {
        // Sub-users carry an OwnerUserId, so instances are counted against the owning account; a
        // primary owner has none and uses its own id.
        var ownerId = string.IsNullOrWhiteSpace(user.OwnerUserId) ? user.Id : user.OwnerUserId;
        var occupied = await _db.RuntimeInstances
            .CountAsync(i => i.OwnerId == ownerId && i.IsActive, ct);

        var current = LicenseTiers.Normalize(user.LicenseTier);
        var defaults = await _tierDefaults.GetAllAsync();
        var isPrimaryOwner = string.IsNullOrWhiteSpace(user.OwnerUserId);

        // A change counts as pending only when both fields match; a pending registration or
        // renewal leaves this false and is caught by the separate Pending branch below.
        var pendingChange = user.LicenseApprovalStatus == "Pending"
            && user.LicensePendingReason == "Change";
        var pendingRequestedTier = pendingChange
            ? LicenseTiers.Normalize(user.LicenseRequestedTier)
            : null;

        var tiers = new List<LicensePlanTierView>();
        foreach (var info in LicenseTiers.All)
        {
            // A stored default maximum wins; when the tier has no row or no value, the built-in
            // limit from TierLimits is used.
            var maxFromDb = defaults.FirstOrDefault(d => d.TierId == info.Id)?.DefaultMaxAgents;
            var maxAgents = maxFromDb ?? TierLimits.GetMaxInstances(info.Id);

            var selectable = true;
            string? blocked = null;

            // The branches are ordered by priority, so each tier gets only the first reason that
            // applies: not the owner, a pending change, any other pending request, the current
            // tier, then too many instances for a downgrade.
            if (!isPrimaryOwner)
            {
                selectable = false;
                blocked    = "Only the account owner can change the license plan.";
            }
            else if (pendingChange)
            {
                selectable = false;
                // The message names the requested tier, or each row's own id when no requested
                // tier was normalized.
                blocked    = RegistrationApproval.PendingPlanChangeRequestMessage(
                    pendingRequestedTier ?? info.Id);
            }
            else if (user.LicenseApprovalStatus == "Pending")
            {
                selectable = false;
                blocked    = "A license request is already pending admin approval.";
            }
            else if (info.Id == current)
            {
                selectable = false;
                blocked    = "This is your current plan.";
            }
            else if (LicenseTiers.IsDowngrade(current, info.Id) && occupied > maxAgents)
            {
                selectable = false;
                blocked    = LicenseTiers.OccupiedSlotsBlockMessage(info.Id, occupied, maxAgents);
            }

            tiers.Add(new LicensePlanTierView(
                info.Id,
                info.Label,
                info.Description,
                info.InstanceLimit,
                maxAgents,
                LicenseTiers.RequiresAdminApproval(info.Id),
                selectable,
                blocked));
        }

        return new LicensePlanView(
            CurrentTier:   current,
            CurrentLabel:  RegistrationApproval.TierLabel(current),
            RequestedTier: pendingRequestedTier,
            RequestedLabel: pendingRequestedTier is null ? null : RegistrationApproval.TierLabel(pendingRequestedTier),
            PendingReason: user.LicensePendingReason,
            Occupied:      occupied,
            CurrentLimit:  user.EffectiveMaxInstances,
            CanChange:     isPrimaryOwner,
            PendingChange: pendingChange,
            Tiers:         tiers);
    }

    /// <summary>
    /// Returns (ok, error, pendingApproval, message, currentTier).
    /// </summary>
    public async Task<(bool ok, string? error, bool pendingApproval, string? message, string currentTier)>
        RequestChangeAsync(CloudUser user, string requestedTier)
    {
        // These checks mirror the reasons GetPlanAsync uses to block tiers, so a blocked tier is
        // refused here too; every early return leaves the user unsaved and unchanged.
        if (!string.IsNullOrWhiteSpace(user.OwnerUserId))
            return (false, "Only the account owner can change the license plan.", false, null, user.LicenseTier);

        if (user.LicenseApprovalStatus == "Pending" && user.LicensePendingReason == "Registration")
        {
            return (false, RegistrationApproval.PendingLoginMessage(user.LicenseTier), false, null, user.LicenseTier);
        }
        if (user.LicenseApprovalStatus == "Pending")
            return (false, "A license request is already pending admin approval.", false, null, user.LicenseTier);

        var current   = LicenseTiers.Normalize(user.LicenseTier);
        var requested = LicenseTiers.Normalize(requestedTier);
        if (requested == current)
            return (false, "You already have this plan.", false, null, current);

        // Only primary owners get past the first check, so the user's own id is the owner id for
        // the instance count.
        var ownerId = user.Id;
        var occupied = await _db.RuntimeInstances
            .CountAsync(i => i.OwnerId == ownerId && i.IsActive);

        var requestedMax = await _tierDefaults.ResolveMaxAgentsAsync(requested);

        if (LicenseTiers.IsDowngrade(current, requested) && occupied > requestedMax)
        {
            return (false,
                LicenseTiers.OccupiedSlotsBlockMessage(requested, occupied, requestedMax),
                false,
                null,
                current);
        }

        var name  = user.DisplayName;
        var email = user.Email ?? user.UserName ?? "";

        // A tier needing no approval is applied at once: the tier is written, any earlier
        // requested tier and stored instance maximum are cleared, and the status becomes Approved.
        if (!LicenseTiers.RequiresAdminApproval(requested))
        {
            user.LicenseTier           = requested;
            user.LicenseRequestedTier  = null;
            user.MaxInstances          = null;
            user.LicenseApprovalStatus = "Approved";
            user.LicensePendingReason  = null;
            user.LicenseRenewedAt      = DateTime.UtcNow;
            user.LicenseRenewedBy      = "self-plan-change";
            await _users.UpdateAsync(user);

            // The user is saved before this point, and the email tasks are discarded rather than
            // awaited, so the method returns without waiting for sending.
            _ = _email.SendPlanChangeAdminNotificationAsync(name, email, current, requested, requiresApproval: false);
            _ = _email.SendPlanChangeApprovedUserEmailAsync(name, email, requested, user.LicenseExpiresAt);

            _log.LogInformation("[License] Plan changed {From} → {To} for {Email} (auto-approved).",
                current, requested, email);

            // The returned tier is the new one here, while the pending path below returns the
            // unchanged current tier.
            return (true, null, false, $"Your plan is now {RegistrationApproval.TierLabel(requested)}.", requested);
        }

        // LicenseTier stays as it is; only the requested tier and the Pending/Change status are
        // stored, which GetPlanAsync then reports as a pending change.
        user.LicenseRequestedTier  = requested;
        user.LicenseApprovalStatus = "Pending";
        user.LicensePendingReason  = "Change";
        user.LicenseRenewedBy      = "plan-change-request";
        await _users.UpdateAsync(user);

        _ = _email.SendPlanChangeAdminNotificationAsync(name, email, current, requested, requiresApproval: true);
        _ = _email.SendPlanChangePendingUserEmailAsync(name, email, requested);

        _log.LogInformation("[License] Plan change requested {From} → {To} for {Email}.",
            current, requested, email);

        return (true, null, true,
            RegistrationApproval.PendingPlanChangeRequestMessage(requested),
            current);
    }
}

public sealed record LicensePlanView(
    string CurrentTier,
    string CurrentLabel,
    string? RequestedTier,
    string? RequestedLabel,
    string? PendingReason,
    int Occupied,
    int CurrentLimit,
    bool CanChange,
    bool PendingChange,
    IReadOnlyList<LicensePlanTierView> Tiers);

/// <summary>
/// BlockedReason is null exactly when Selectable is true, since every blocking branch sets both.
/// </summary>
public sealed record LicensePlanTierView(
    string Id,
    string Label,
    string Description,
    string InstanceLimit,
    int MaxAgents,
    bool RequiresApproval,
    bool Selectable,
    string? BlockedReason);
