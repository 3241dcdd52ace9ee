/*
 * Decides whether a User may use the application from LicenseApprovalStatus, LicensePendingReason
 * and IsLicenseValid, and builds the matching message. CanUseApplication and GetBlockReason follow
 * the same branch order, so GetBlockReason returns null exactly when CanUseApplication returns
 * true. A change to one must be mirrored in the other.
 */
namespace Dalsavik.Core.Engine;

/// <summary>
/// Applies the license tier / approval / expiry checks to a <see cref="User"/>.
/// Strings are kept identical to the cloud studio's so operators see consistent
/// messaging whether they hit the cloud studio or this server's local UI.
/// </summary>
public static class LocalLicenseGate
{
    public const string PendingReasonRegistration = "Registration";
    public const string PendingReasonRenewal      = "Renewal";
    public const string PendingReasonChange       = "Change";

    /// <summary>
    /// Registration, and any null or unrecognised reason, never allows use while pending.
    /// </summary>
    public static bool AllowsUseWhilePending(string? reason) =>
        reason == PendingReasonRenewal || reason == PendingReasonChange;

    public static bool CanUseApplication(User user)
    {
        if (user.LicenseApprovalStatus == "Rejected") return false;

        if (user.LicenseApprovalStatus == "Pending")
        {
            // For example, a Pending user with reason Renewal but an expired licence is still
            // blocked.
            if (AllowsUseWhilePending(user.LicensePendingReason) && user.IsLicenseValid)
                return true;
            return false;
        }

        return user.IsLicenseValid;
    }

    public static string? GetBlockReason(User user)
    {
        if (user.LicenseApprovalStatus == "Rejected")
            return "Your license registration was not approved. Contact support@studio-vendor.example for assistance.";

        if (user.LicenseApprovalStatus == "Pending")
        {
            if (AllowsUseWhilePending(user.LicensePendingReason) && user.IsLicenseValid)
                return null;

            // The Change message names LicenseRequestedTier when it is set and falls back to the
            // current tier otherwise.
            return user.LicensePendingReason switch
            {
                PendingReasonRenewal =>
                    $"Your {TierLabel(user.LicenseTier)} license renewal is pending admin approval. You will receive an email when it is approved.",
                PendingReasonChange =>
                    $"Your plan change to {TierLabel(user.LicenseRequestedTier ?? user.LicenseTier)} is pending admin approval. You can keep using your current plan.",
                _ =>
                    $"Your {TierLabel(user.LicenseTier)} license requires admin approval before you can use Dalsavik. You will receive an email when your account is approved.",
            };
        }

        if (!user.IsLicenseValid)
            return $"Your {TierLabel(user.LicenseTier)} license has expired. Request a renewal to continue using Dalsavik.";

        return null;
    }

    /// <summary>
    /// Any tier other than Pro or Enterprise, including unknown values, is labelled Free.
    /// </summary>
    private static string TierLabel(string tier) => tier switch
    {
        "Pro"        => "Professional",
        "Enterprise" => "Enterprise",
        _            => "Free",
    };
}
