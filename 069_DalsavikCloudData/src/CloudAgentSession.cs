using System;
using System.ComponentModel.DataAnnotations;

namespace Dalsavik.Cloud.Data;

/// <summary>
/// Persistent agent session stored in MySQL, so a refresh can succeed after a restart while
/// revocation stays authoritative through the row's <see cref="IsRevoked"/> flag.
/// </summary>
public class CloudAgentSession
{
    [Key]
    [MaxLength(128)]
    public string SessionId { get; set; } = "";

    [Required]
    [MaxLength(450)]
    public string UserId { get; set; } = "";

    [Required]
    [MaxLength(200)]
    public string DisplayName { get; set; } = "";

    [Required]
    [MaxLength(32)]
    public string Role { get; set; } = "Operator";

    [Required]
    [MaxLength(200)]
    public string BoundAgentId { get; set; } = "";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastAccessAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// DateTime.MaxValue means no expiry; the CloudAgentSessions patch back-fills the ExpiresAt
    /// column on older rows with the matching year-9999 value.
    /// </summary>
    public DateTime ExpiresAt { get; set; } = DateTime.MaxValue;

    /// <summary>
    /// The bootstrap patch gives this column a unique index, so two sessions can never share a
    /// refresh token.
    /// </summary>
    [Required]
    [MaxLength(128)]
    public string RefreshToken { get; set; } = "";

    /// <summary>
    /// Revoked rows stay stored instead of being deleted, so a refresh that presents a revoked
    /// token can still be refused.
    /// </summary>
    public bool IsRevoked { get; set; }
}
