/*
 * Entity for one audit row: who acted and in what role, the action, the resource type and id, the
 * client IP and the outcome, stamped in UTC when the object is created.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Dalsavik.Cloud.Data;

/// <summary>
/// Audit log: one row per security-relevant action.
/// </summary>
public class CloudAuditEvent
{
    [Key]
    public long Id { get; set; }

    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

    [MaxLength(256)]
    public string UserId { get; set; } = "";

    [MaxLength(64)]
    public string UserRole { get; set; } = "";

    [Required]
    [MaxLength(128)]
    public string Action { get; set; } = "";

    [MaxLength(64)]
    public string ResourceType { get; set; } = "";

    [MaxLength(256)]
    public string ResourceId { get; set; } = "";

    [MaxLength(64)]
    public string IpAddress { get; set; } = "";

    /// <summary>
    /// Defaults to "Success", so a failed action is recorded as a success unless the caller sets
    /// this.
    /// </summary>
    [MaxLength(32)]
    public string Outcome { get; set; } = "Success";

    public string Detail { get; set; } = "";
}
