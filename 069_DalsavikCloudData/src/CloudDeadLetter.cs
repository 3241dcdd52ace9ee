/*
 * Entity for a failed job step: it holds the owner, job and workflow ids, the optional step id and
 * type, a JSON payload defaulting to an empty object, the error text and the attempt number.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Dalsavik.Cloud.Data;

public class CloudDeadLetter
{
    [Key]
    public long Id { get; set; }

    [Required]
    public string OwnerId { get; set; } = "";

    [Required]
    [MaxLength(64)]
    public string JobId { get; set; } = "";

    public int WorkflowId { get; set; }

    [MaxLength(200)]
    public string? StepId { get; set; }

    [MaxLength(200)]
    public string? StepType { get; set; }

    [Required]
    public string Payload { get; set; } = "{}";

    public string? ErrorMessage { get; set; }

    public int AttemptNumber { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
