/*
 * Defines approval status strings and builds user-facing license messages, each naming the tier by
 * its display label. Null tiers default to Pro in pending messages and to Free in the expired
 * message.
 */
namespace Dalsavik.Cloud.Data;

public static class RegistrationApproval
{
    public const string Approved = "Approved";
    public const string Pending = "Pending";
    public const string Rejected = "Rejected";

    /// <summary>
    /// A null or empty status counts as approved, as does "Approved".
    /// </summary>
    public static bool IsApproved(string? status)
        => string.IsNullOrEmpty(status) || status == Approved;

    /// <summary>
    /// Normalizes first, so "professional" and "Pro" both give "Professional", and unknown input
    /// gives "Free".
    /// </summary>
    public static string TierLabel(string? tier) =>
        LicenseTiers.All.FirstOrDefault(t => t.Id == LicenseTiers.Normalize(tier))?.Label
        ?? LicenseTiers.Normalize(tier);

    /// <summary>
    /// With a null tier this names Professional; a non-null tier is normalized, so unknown values
    /// read as Free.
    /// </summary>
    public static string PendingLoginMessage(string? tier) =>
        $"Your {TierLabel(tier ?? "Pro")} license requires admin approval before you can use Dalsavik. You will receive an email when your account is approved.";

    /// <summary>Alias for login copy using the registration-specific name.</summary>
    public static string PendingRegistrationMessage(string? tier) => PendingLoginMessage(tier);

    public static string RejectedLoginMessage() =>
        "Your license registration was not approved. Contact support@portal.example for assistance.";

    /// <summary>
    /// With a null tier this names Free.
    /// </summary>
    public static string ExpiredLoginMessage(string? tier) =>
        $"Your {TierLabel(tier ?? "Free")} license has expired. Request a renewal to continue using Dalsavik.";

    public static string PendingRenewalLoginMessage(string? tier) =>
        $"Your {TierLabel(tier ?? "Pro")} license renewal is pending admin approval. You will receive an email when it is approved.";

    /// <summary>Alias for the pending renewal copy.</summary>
    public static string PendingRenewalRequestMessage(string? tier) => PendingRenewalLoginMessage(tier);

    public static string PendingPlanChangeLoginMessage(string? tier) =>
        $"Your plan change to {TierLabel(tier ?? "Pro")} is pending admin approval. You can keep using your current plan. You will receive an email when it is reviewed.";

    /// <summary>Alias for the pending plan change copy.</summary>
    public static string PendingPlanChangeRequestMessage(string? tier) => PendingPlanChangeLoginMessage(tier);
}
