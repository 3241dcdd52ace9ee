/*
 * Renews a user's license term. A request is refused while a registration, renewal or plan change
 * is pending. Otherwise, tiers that need no admin approval are extended on the spot and saved. All
 * other tiers are marked Pending with reason Renewal and wait for an admin.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Data;

namespace Dalsavik.Cloud.Services;

/// <summary>
/// License renewal service.
/// • Free  → instant self-renewal (clock restarts)
/// • All others → admin approval queue
/// </summary>
public sealed class LicenseRenewalService
{
    private readonly UserManager<CloudUser>    _users;
    private readonly LicenseTierDefaultsService _tierDefaults;
    private readonly EmailService              _email;
    private readonly ILogger<LicenseRenewalService> _log;

    public LicenseRenewalService(
        UserManager<CloudUser> users,
        LicenseTierDefaultsService tierDefaults,
        EmailService email,
        ILogger<LicenseRenewalService> log)
    {
        _users        = users;
        _tierDefaults = tierDefaults;
        _email        = email;
        _log          = log;
    }

    /// <summary>
    /// Returns (ok, error, pendingApproval, message).
    /// </summary>
    public async Task<(bool ok, string? error, bool pendingApproval, string? message)> RequestRenewalAsync(CloudUser user)
    {
        // Each pending reason gets its own message; a Pending status with any other reason falls
        // through and is handled as not pending.
        if (user.LicenseApprovalStatus == "Pending" && user.LicensePendingReason == "Registration")
        {
            return (false, RegistrationApproval.PendingLoginMessage(user.LicenseTier), false, null);
        }
        if (user.LicenseApprovalStatus == "Pending" && user.LicensePendingReason == "Renewal")
            return (false, "A renewal request is already pending admin approval.", false, null);

        if (user.LicenseApprovalStatus == "Pending" && user.LicensePendingReason == "Change")
            return (false, "A plan change is already pending admin approval.", false, null);

        var tier = LicenseTiers.Normalize(user.LicenseTier);

        if (!LicenseTiers.RequiresAdminApproval(tier))
        {
            // Tiers without admin approval: self-renew immediately
            var free = await _tierDefaults.GetAsync(tier);
            // With no stored defaults row for the tier, the term is one year.
            var years = free?.DefaultTermYears ?? 1;

            // Renewal extends from the later of the current expiry and now: with a one-year term,
            // an expiry three months ahead moves one year past that date, while an expired license
            // runs one year from today.
            var from = user.LicenseExpiresAt > DateTime.UtcNow
                ? user.LicenseExpiresAt
                : DateTime.UtcNow;

            user.LicenseExpiresAt      = from.AddYears(years);
            user.LicenseRenewedAt      = DateTime.UtcNow;
            user.LicenseRenewedBy      = "self-renewal";
            user.LicenseApprovalStatus = "Approved";
            user.LicensePendingReason  = null;
            await _users.UpdateAsync(user);

            // The user is saved first; the email task is discarded and not awaited.
            _ = _email.SendRenewalApprovedUserEmailAsync(
                user.DisplayName,
                user.Email ?? user.UserName ?? "",
                tier,
                user.LicenseExpiresAt);

            _log.LogInformation("[License] Auto-renewed Free license for {Email}.", user.Email);
            return (true, null, false, $"Your Free license has been renewed until {user.LicenseExpiresAt:yyyy-MM-dd}.");
        }

        // Paid tiers: queue for admin approval
        user.LicenseApprovalStatus = "Pending";
        user.LicensePendingReason  = "Renewal";
        user.LicenseRenewedBy      = "renewal-request";
        // The expiry date is not touched on this path; only the status fields for the admin queue
        // are saved.
        await _users.UpdateAsync(user);

        _ = _email.SendRenewalAdminNotificationAsync(user.DisplayName, user.Email ?? "", tier);
        _ = _email.SendRenewalPendingUserEmailAsync(user.DisplayName, user.Email ?? "", tier);

        _log.LogInformation("[License] Renewal requested for {Tier} / {Email}.", tier, user.Email);
        // pendingApproval is true only on this path, telling the caller the renewal still awaits
        // an admin.
        return (true, null, true, RegistrationApproval.PendingRenewalRequestMessage(tier));
    }
}
