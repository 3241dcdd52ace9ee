/*
 * Entity for one named string value attached to a workflow, with a key of up to 500 characters and
 * its last update time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Dalsavik.Cloud.Data
{
    public class CloudWorkflowVariable
    {
        public int WorkflowId { get; set; }

        [Required]
        [MaxLength(500)]
        public string Key { get; set; } = "";

        [Required]
        public string Value { get; set; } = "";

        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
