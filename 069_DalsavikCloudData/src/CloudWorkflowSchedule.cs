/*
 * Entity holding the timing rules for a workflow: schedule type, start time, optional cron
 * expression and time zone (default "UTC"). It also holds the missed-run policy and the last and
 * next run bookkeeping.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Dalsavik.Core.Engine;

namespace Dalsavik.Cloud.Data
{
    public class CloudWorkflowSchedule
    {
        /// <summary>
        /// WorkflowId is both the primary key and the foreign key to CloudWorkflow, so each
        /// workflow can have at most one schedule row.
        /// </summary>
        [Key]
        public int WorkflowId { get; set; }

        [ForeignKey("WorkflowId")]
        public CloudWorkflow? Workflow { get; set; }

        public bool IsEnabled { get; set; } = false;

        public ScheduleType ScheduleType { get; set; }

        public DateTime StartDateTimeUtc { get; set; }

        [MaxLength(200)]
        public string? CronExpression { get; set; }

        [Required]
        [MaxLength(100)]
        public string TimeZone { get; set; } = "UTC";

        public MissedRunPolicy MissedRunPolicy { get; set; }

        public DateTime? LastRunAt { get; set; }

        public LastRunResult? LastRunResult { get; set; }

        public DateTime? NextRunAt { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        [Required]
        [MaxLength(256)]
        public string CreatedBy { get; set; } = "system";
    }
}
