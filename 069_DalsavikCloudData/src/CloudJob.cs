/*
 * Entity for one workflow run owned by a user: it holds the workflow identity and version, the
 * engine JobState, three JSON text columns, idempotency and retry data, pending node ids, and UTC
 * timestamps.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Dalsavik.Cloud.Data;

public class CloudJob
{
    /// <summary>
    /// The default key is a new GUID in "N" format, 32 hex digits without hyphens, which fits well
    /// inside the 64-character limit.
    /// </summary>
    [Key]
    [MaxLength(64)]
    public string JobId { get; set; } = Guid.NewGuid().ToString("N");

    [Required]
    public string OwnerId { get; set; } = "";

    public int WorkflowId { get; set; }

    [Required]
    [MaxLength(200)]
    public string WorkflowName { get; set; } = "";

    public int WorkflowVersion { get; set; } = 1;

    public Dalsavik.Core.Engine.JobState State { get; set; }

    /// <summary>JSON blob.</summary>
    [Required]
    public string TriggerPayload { get; set; } = "{}";

    [Required]
    public string StepResults { get; set; } = "[]";

    [Required]
    public string AuditLog { get; set; } = "[]";

    public int AttemptNumber { get; set; }

    /// <summary>
    /// The bootstrap's unique index over OwnerId, WorkflowId and IdempotencyKey rejects a second
    /// job with the same key; MySQL allows several rows to hold NULL here.
    /// </summary>
    [MaxLength(128)]
    public string? IdempotencyKey { get; set; }

    public string? ErrorMessage { get; set; }

    [MaxLength(128)]
    public string? PendingApprovalNodeId { get; set; }

    [MaxLength(128)]
    public string? PendingArmNodeId { get; set; }

    public string? ExecutionContextJson { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    [ForeignKey(nameof(OwnerId))]
    public CloudUser? Owner { get; set; }
}
