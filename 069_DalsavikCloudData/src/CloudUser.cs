using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Identity;

namespace Dalsavik.Cloud.Data;

public class CloudUser : IdentityUser
{
    [MaxLength(100)]
    public string DisplayName { get; set; } = "";
    public bool IsAdmin { get; set; }

    /// <summary>
    /// Parent account id — the <c>Id</c> of the account owner this team member acts on behalf of.
    /// Null for account owners.
    /// </summary>
    [MaxLength(450)]
    public string? OwnerUserId { get; set; }
    /// <summary>
    /// Timestamps are set as UTC; read them through CloudDateTime.AsUtc where the kind may be lost.
    /// </summary>
    public System.DateTime CreatedAt { get; set; } = System.DateTime.UtcNow;
    /// <summary>
    /// A new user is licensed for one year from creation.
    /// </summary>
    public System.DateTime LicenseExpiresAt { get; set; } = System.DateTime.UtcNow.AddYears(1);

    /// <summary>
    /// Registration approval status; until approved, the account cannot use the application.
    /// </summary>
    [MaxLength(20)]
    public string LicenseApprovalStatus { get; set; } = "Approved";

    public bool IsRegistrationApproved => RegistrationApproval.IsApproved(LicenseApprovalStatus);
    public bool CanUseApplication => LicenseGate.CanUseApplication(this);

    /// <summary>Why an account is pending approval.</summary>
    [MaxLength(20)]
    public string? LicensePendingReason { get; set; }

    /// <summary>License tier the registrant requested.</summary>
    [MaxLength(50)]
    public string? LicenseRequestedTier { get; set; }

    [MaxLength(500)]
    public string? LicenseNotes { get; set; }
    public System.DateTime? LicenseRenewedAt { get; set; }
    [MaxLength(100)]
    public string? LicenseRenewedBy { get; set; }
    /// <summary>
    /// A new user defaults to the Free tier, but the value can be null.
    /// </summary>
    [MaxLength(50)]
    public string? LicenseTier { get; set; } = "Free";
    /// <summary>
    /// Per-user instance ceiling. Null falls back to the tier default in <see cref="TierLimits"/>.
    /// </summary>
    public int? MaxInstances { get; set; }
    public System.DateTime? LastLoginAt { get; set; }
    /// <summary>
    /// Compares with the current UTC time on every read, so the value changes over time without any
    /// write.
    /// </summary>
    public bool IsLicenseValid => LicenseExpiresAt > System.DateTime.UtcNow;
    /// <summary>
    /// Combines the tier with the per-user override through TierLimits.
    /// </summary>
    public int EffectiveMaxInstances => TierLimits.GetMaxInstances(LicenseTier, MaxInstances);
}
