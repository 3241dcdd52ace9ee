/*
 * Entity for a command queued for one instance, with an optional payload and creating user.
 * PickedUpAt, CompletedAt and Result stay null until those stages are recorded.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Dalsavik.Cloud.Data
{
    public class CommandQueue
    {
        [Key]
        public long Id { get; set; }

        [Required]
        [MaxLength(200)]
        public string InstanceId { get; set; } = "";

        [Required]
        [MaxLength(50)]
        public string CommandType { get; set; } = "";

        public string? Payload { get; set; }

        public string? CreatedByUserId { get; set; }

        public CloudUser? CreatedBy { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public DateTime? PickedUpAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public string? Result { get; set; }
    }
}
