/*
 * Entity for one stored workflow that belongs to a user through OwnerId. Its graph, execution
 * policy and trigger configuration are kept as JSON text columns, each defaulting to "{}".
 * Lifecycle state, validation time and an optional safety confirmation reference sit alongside
 * these.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Dalsavik.Core.Engine;

namespace Dalsavik.Cloud.Data
{
    public class CloudWorkflow
    {
        [Key]
        public int Id { get; set; }

        [Required]
        public string OwnerId { get; set; } = "";

        [ForeignKey("OwnerId")]
        public CloudUser? Owner { get; set; }

        [Required]
        [MaxLength(200)]
        public string Name { get; set; } = "Untitled Workflow";

        [Required]
        public string GraphJson { get; set; } = "{}";

        public bool IsActive { get; set; } = false;

        public LifecycleState LifecycleState { get; set; }

        public DateTime? ValidatedAt { get; set; }

        [MaxLength(200)]
        public string? SafetyConfirmationRef { get; set; }

        public string? ExportIngressConfigJson { get; set; }

        /// <summary>
        /// Both timestamps default to the UTC time the object is constructed, not the time it is
        /// saved.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        [Required]
        public string ExecutionPolicyJson { get; set; } = "{}";

        [Required]
        public string TriggerConfigJson { get; set; } = "{}";

        public int Version { get; set; } = 1;
    }
}
