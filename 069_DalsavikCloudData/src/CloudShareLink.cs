using System.ComponentModel.DataAnnotations;
using System;

namespace Dalsavik.Cloud.Data;

public class CloudShareLink
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// A share link's access rights depend on Token together with the revocation, expiry and
    /// access-count fields below.
    /// </summary>
    [Required]
    [MaxLength(64)]
    public string Token { get; set; } = "";

    [Required]
    [MaxLength(200)]
    public string InstanceId { get; set; } = "";

    public int WorkflowId { get; set; }

    /// <summary>Workflow being shared (name snapshot taken at link-creation time).</summary>
    [MaxLength(200)]
    public string WorkflowName { get; set; } = "";

    [Required]
    [MaxLength(20)]
    public string Scope { get; set; } = "view"; // "view" or "manage"

    [MaxLength(200)]
    public string? Label { get; set; }

    /// <summary>
    /// Has no default, so it is DateTime.MinValue unless the caller sets it.
    /// </summary>
    public DateTime ExpiresAt { get; set; }

    public bool IsRevoked { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Number of times this token has been presented; compared against <see cref="MaxAccesses"/>.
    /// </summary>
    public int AccessCount { get; set; }

    /// <summary>Revoke after this many presentations; <c>null</c> keeps the original unlimited behaviour.</summary>
    public int? MaxAccesses { get; set; }
}
