using System;
using System.ComponentModel.DataAnnotations;

namespace Dalsavik.Cloud.Data;

/// <summary>
/// Persistent record of a heartbeat received from an on-premise Dalsavik runtime instance.
/// </summary>
public class HeartbeatLog
{
    [Key]
    public long Id { get; set; }

    /// <summary>Stable instance identifier of the on-prem host.</summary>
    [Required, MaxLength(200)]
    public string InstanceId { get; set; } = "";

    /// <summary>
    /// Values describe the runtime's state when it sent the report; the cloud copy is a log, not
    /// the workflow row.
    /// </summary>
    public int WorkflowId { get; set; }

    [MaxLength(200)]
    public string WorkflowName { get; set; } = "";

    [MaxLength(50)]
    public string Status { get; set; } = "";

    public int WorkflowVersion { get; set; }

    [MaxLength(200)]
    public string? ActiveJobId { get; set; }

    public DateTime? ActiveJobStartedAt { get; set; }

    /// <summary>URL of the agent's own local dashboard, if exposed.</summary>
    [MaxLength(500)]
    public string? DashboardUrl { get; set; }

    /// <summary>UTC time the cloud received this heartbeat.</summary>
    public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;
}
