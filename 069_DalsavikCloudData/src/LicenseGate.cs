/*
 * Decides from a user's approval status, pending reason and license validity whether the account
 * may use the application, and which message explains a block. CanUseApplication returns a yes/no,
 * and GetBlockReason follows the same branches, returning null exactly when CanUseApplication
 * returns true.
 */
namespace Dalsavik.Cloud.Data;

/// <summary>
/// Determines whether a portal account may use Dalsavik features.
/// Rejected accounts are blocked. Pending/expired accounts may continue
/// during renewal or plan-change reviews only while the current term is valid.
/// </summary>
public static class LicenseGate
{
    public const string PendingReasonRegistration = "Registration";
    public const string PendingReasonRenewal = "Renewal";
    public const string PendingReasonChange = "Change";

    /// <summary>
    /// Renewal and plan-change reviews let the user keep working; Registration, null or any other
    /// reason does not.
    /// </summary>
    public static bool AllowsUseWhilePending(string? reason)
        => reason is PendingReasonRenewal or PendingReasonChange;

    /// <summary>
    /// Rejected always blocks; Pending depends on reason and validity; any other status depends on
    /// validity alone.
    /// </summary>
    public static bool CanUseApplication(CloudUser user)
    {
        if (user.LicenseApprovalStatus == RegistrationApproval.Rejected)
            return false;

        if (user.LicenseApprovalStatus == RegistrationApproval.Pending)
            return AllowsUseWhilePending(user.LicensePendingReason) && user.IsLicenseValid;

        return user.IsLicenseValid;
    }

    /// <summary>
    /// Returns the login message for a blocked account, or null when use is allowed.
    /// </summary>
    public static string? GetBlockReason(CloudUser user)
    {
        if (user.LicenseApprovalStatus == RegistrationApproval.Rejected)
            return RegistrationApproval.RejectedLoginMessage();

        if (user.LicenseApprovalStatus == RegistrationApproval.Pending)
        {
            if (AllowsUseWhilePending(user.LicensePendingReason) && user.IsLicenseValid)
                return null;

            // A renewal or change pending on an expired term reports expiry rather than the
            // pending review.
            if (AllowsUseWhilePending(user.LicensePendingReason) && !user.IsLicenseValid)
                return RegistrationApproval.ExpiredLoginMessage(user.LicenseTier);

            return user.LicensePendingReason switch
            {
                PendingReasonRenewal => RegistrationApproval.PendingRenewalLoginMessage(user.LicenseTier),
                PendingReasonChange => RegistrationApproval.PendingPlanChangeLoginMessage(
                    user.LicenseRequestedTier ?? user.LicenseTier),
                _ => RegistrationApproval.PendingLoginMessage(user.LicenseTier)
            };
        }

        if (!user.IsLicenseValid)
            return RegistrationApproval.ExpiredLoginMessage(user.LicenseTier);

        return null;
    }
}
