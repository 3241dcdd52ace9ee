/*
 * Holds the fixed list of tiers and helpers that map any tier string onto one of their ids.
 * Normalize underlies ranking, approval rules and new-user setup, so unknown or blank input
 * behaves as Free everywhere.
 */
namespace Dalsavik.Cloud.Data;

/// <summary>
/// Available subscription tiers and shared validation helpers.
/// </summary>
public static class LicenseTiers
{
    /// <summary>Available tiers.</summary>
    public static readonly LicenseTierInfo[] All =
    [
        new(Id: "Free", Label: "Free",
            Description: "Core workflow builder and cloud monitoring.",
            InstanceLimit: "Up to 3 runtime instances"),

        new(Id: "Pro", Label: "Professional",
            Description: "More capacity for teams and production workloads.",
            InstanceLimit: "Up to 25 runtime instances"),

        new(Id: "Enterprise", Label: "Enterprise",
            Description: "Unlimited scale for large deployments.",
            InstanceLimit: "Unlimited runtime instances"),
    ];

    /// <summary>
    /// Trims and compares case-insensitively: " professional " gives "Pro", while null, blank or
    /// "Gold" give "Free".
    /// </summary>
    public static string Normalize(string? tier)
    {
        if (string.IsNullOrWhiteSpace(tier))
            return "Free";

        var raw = tier.Trim();
        if (raw.Equals("Pro", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("Professional", StringComparison.OrdinalIgnoreCase))
            return "Pro";
        if (raw.Equals("Enterprise", StringComparison.OrdinalIgnoreCase))
            return "Enterprise";

        return "Free";
    }

    public static bool IsValid(string? tier)
        => All.Any(t => t.Id.Equals(Normalize(tier), StringComparison.OrdinalIgnoreCase));

    public static bool RequiresAdminApproval(string? tier)
    {
        var normalized = Normalize(tier);
        return normalized is "Pro" or "Enterprise";
    }

    /// <summary>
    /// Unknown tiers rank as Free (0).
    /// </summary>
    public static int Rank(string? tier)
        => Normalize(tier) switch
        {
            "Enterprise" => 2,
            "Pro" => 1,
            _ => 0
        };

    /// <summary>
    /// Pro to Free compares 0 &lt; 1, so it is a downgrade; Free to Enterprise is not.
    /// </summary>
    public static bool IsDowngrade(string? from, string? to)
        => Rank(to) < Rank(from);

    /// <summary>
    /// int.MaxValue stands for no limit and prints as "unlimited".
    /// </summary>
    public static string FormatAgentLimit(int limit)
        => limit == int.MaxValue ? "unlimited" : limit.ToString();

    public static string OccupiedSlotsBlockMessage(string targetTier, int occupied, int targetLimit)
    {
        var label = RegistrationApproval.TierLabel(targetTier);
        return $"Cannot switch to {label}: {occupied} agent instance(s) are in use, " +
               $"and {label} allows {FormatAgentLimit(targetLimit)}. " +
               "Remove unused agents first, then try again.";
    }

    /// <summary>
    /// Starts a one-year term from now; Pro or Enterprise are left Pending with reason
    /// Registration, which LicenseGate blocks until approval.
    /// </summary>
    public static void ApplyNewUserDefaults(CloudUser user, string? tier)
    {
        user.LicenseTier = Normalize(tier);
        user.LicenseExpiresAt = DateTime.UtcNow.AddYears(1);
        user.LicenseRenewedAt = DateTime.UtcNow;
        user.LicenseRenewedBy = "self-registration";
        user.LicenseApprovalStatus = RequiresAdminApproval(tier)
            ? RegistrationApproval.Pending
            : RegistrationApproval.Approved;
        user.LicensePendingReason = RequiresAdminApproval(tier)
            ? LicenseGate.PendingReasonRegistration
            : null;
    }
}
