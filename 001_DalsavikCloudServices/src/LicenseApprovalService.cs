/*
 * Applies an admin's decision on a user's pending license request, which is a first registration
 * or, per LicensePendingReason, a "Renewal" or "Change". ApproveAsync may switch the tier,
 * blocking a downgrade when the user runs more active instances than the target allows, then
 * extends expiry by the tier's default term and notifies the user. RejectAsync either restores the
 * approved state for renewals and changes or locks out a rejected registration. Both persist
 * through UserManager and start the user email without awaiting it.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Data;

namespace Dalsavik.Cloud.Services;

/// <summary>
/// Handles license registration approval, rejection, and renewal (approve/reject).
/// </summary>
public sealed class LicenseApprovalService
{
    private readonly UserManager<CloudUser> _users;
    private readonly DalsavikCloudDbContext   _db;
    /// <summary>
    /// Supplies per-tier settings: default term length and the agent cap used by the downgrade
    /// check.
    /// </summary>
    private readonly LicenseTierDefaultsService _tierDefaults;
    private readonly EmailService           _email;
    private readonly ILogger<LicenseApprovalService> _log;

    public LicenseApprovalService(
        UserManager<CloudUser>              users,
        DalsavikCloudDbContext                db,
        LicenseTierDefaultsService          tierDefaults,
        EmailService                        email,
        ILogger<LicenseApprovalService>     log)
    {
        _users         = users;
        _db            = db;
        _tierDefaults  = tierDefaults;
        _email         = email;
        _log           = log;
    }

    public async Task<(bool ok, string? error)> ApproveAsync(CloudUser user, string approvedBy)
    {
        // Already approved with nothing pending: returns success and changes nothing, so a
        // repeated approval sends no second email.
        if (user.LicenseApprovalStatus == "Approved"
            && user.LicensePendingReason is null)
            return (true, null);

        // A rejected registration must be re-enabled elsewhere first; approving it here fails.
        if (user.LicenseApprovalStatus == "Rejected")
            return (false, "Registration was rejected. Re-enable the account before approving.");

        var wasRenewal = user.LicensePendingReason == "Renewal";
        var wasChange  = user.LicensePendingReason == "Change";

        var requestedTier = user.LicenseRequestedTier;

        // Downgrade guard: only Change requests can move to another tier.
        if (wasChange && !string.IsNullOrWhiteSpace(requestedTier))
        {
            // Normalize runs before the comparison and the assignment below, so the stored tier is
            // in normalized form.
            var target = LicenseTiers.Normalize(requestedTier);
            if (LicenseTiers.IsDowngrade(user.LicenseTier, target))
            {
                // Block approval if the user currently occupies more concurrent
                // agent slots than the target tier allows.
                var occupied = await CountActiveInstancesAsync(user.Id);
                var maxAgents = await _tierDefaults.ResolveMaxAgentsAsync(target, null);
                // Example: the target allows 2 agents and the user has 3 active instances, so
                // approval fails with the block message; with 2 active it proceeds.
                if (occupied > maxAgents)
                {
                    return (false, LicenseTiers.OccupiedSlotsBlockMessage(target, occupied, maxAgents));
                }
            }

            user.LicenseTier   = target;
            // A plan change clears any per-user MaxInstances value.
            user.MaxInstances  = null;
        }

        var cfg = await _tierDefaults.GetAsync(user.LicenseTier);
        // The term defaults to 1 year when the tier has no stored config.
        var termYears = cfg?.DefaultTermYears ?? 1;
        // Time is added to whichever is later, current expiry or now: 3 months left plus a 1-year
        // term gives 15 months, while an expired license starts its term from now.
        var start = user.LicenseExpiresAt > DateTime.UtcNow ? user.LicenseExpiresAt : DateTime.UtcNow;

        user.LicenseApprovalStatus = "Approved";
        user.LicensePendingReason  = null;
        user.LicenseRequestedTier  = null;
        // Approval also marks the user's email as confirmed.
        user.EmailConfirmed        = true;
        user.LicenseExpiresAt      = start.AddYears(termYears);
        user.LicenseRenewedAt      = DateTime.UtcNow;
        user.LicenseRenewedBy      = approvedBy;

        await _users.UpdateAsync(user);

        var email = user.Email ?? user.UserName ?? "";
        // The email tasks are discarded, not awaited, so approval returns without waiting for
        // delivery; the branch uses the flags captured before the pending fields were cleared.
        if (wasChange)
            _ = _email.SendPlanChangeApprovedUserEmailAsync(user.DisplayName, email, user.LicenseTier, user.LicenseExpiresAt);
        else if (wasRenewal)
            _ = _email.SendRenewalApprovedUserEmailAsync(user.DisplayName, email, user.LicenseTier, user.LicenseExpiresAt);
        else
            _ = _email.SendRegistrationApprovedUserEmailAsync(user.DisplayName, email, user.LicenseTier);

        _log.LogInformation(
            "[License] Approved {Kind} {Tier} for {Email} by {By}.",
            wasChange ? "plan-change" : wasRenewal ? "renewal" : "registration",
            user.LicenseTier, user.Email, approvedBy);

        return (true, null);
    }

    public async Task<(bool ok, string? error)> RejectAsync(
        CloudUser user, string rejectedBy, string? notes = null)
    {
        // Flags and the requested tier are read first because both branches below clear the
        // pending fields.
        var wasRenewal = user.LicensePendingReason == "Renewal";
        var wasChange  = user.LicensePendingReason == "Change";
        var requested  = user.LicenseRequestedTier;

        // Rejecting a renewal or change leaves the existing tier and expiry untouched and just
        // drops the request.
        if (wasRenewal || wasChange)
        {
            // Renewals/changes keep the existing license & active account.
            user.LicenseApprovalStatus = "Approved";
            user.LicensePendingReason  = null;
            user.LicenseRequestedTier  = null;
        }
        else
        {
            user.LicenseApprovalStatus = "Rejected";
            user.LicensePendingReason  = null;
            user.LicenseRequestedTier  = null;

            // A rejected registration is locked out with an end date of DateTimeOffset.MaxValue,
            // so the lockout does not expire by itself.
            await _users.SetLockoutEnabledAsync(user, true);
            await _users.SetLockoutEndDateAsync(user, DateTimeOffset.MaxValue);
        }

        // Notes are stored only when non-blank, so an empty rejection keeps any earlier notes.
        if (!string.IsNullOrWhiteSpace(notes))
            user.LicenseNotes = notes.Trim();

        await _users.UpdateAsync(user);

        var email = user.Email ?? user.UserName ?? "";
        // A rejected renewal sends no email; a rejected change reports the requested tier, falling
        // back to the current one.
        if (wasChange)
            _ = _email.SendPlanChangeRejectedUserEmailAsync(
                user.DisplayName, email, requested ?? user.LicenseTier);
        else if (!wasRenewal)
            _ = _email.SendRegistrationRejectedUserEmailAsync(user.DisplayName, email, user.LicenseTier);

        _log.LogInformation(
            "[License] Rejected {Kind} {Tier} for {Email} by {By}.",
            wasChange ? "plan-change" : wasRenewal ? "renewal" : "registration",
            requested ?? user.LicenseTier, user.Email, rejectedBy);

        return (true, null);
    }

    /// <summary>
    /// Trims the input before lookup, so surrounding whitespace doesn't prevent a match.
    /// </summary>
    public async Task<CloudUser?> FindByEmailAsync(string email)
        => await _users.FindByEmailAsync(email.Trim());

    public async Task<CloudUser?> FindByIdAsync(string id)
        => await _users.FindByIdAsync(id);

    /// <summary>Active instances only; inactive ones don't count against the cap.</summary>
    private Task<int> CountActiveInstancesAsync(string ownerId)
        => _db.RuntimeInstances.CountAsync(i => i.OwnerId == ownerId && i.IsActive);
}
