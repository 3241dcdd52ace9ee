/*
 * Entity holding the latest reported state of one runtime, keyed by its instance id string, with
 * workflow, active job, dashboard link and device counts; two computed properties derive an
 * offline flag and a display status from the heartbeat time.
 */
using System.ComponentModel.DataAnnotations;

namespace Dalsavik.Cloud.Data;

public class RuntimeSnapshot
{
    [Key, MaxLength(200)]
    public string InstanceId { get; set; } = "";

    [MaxLength(50)]
    public string Status { get; set; } = "Unknown";

    [MaxLength(200)]
    public string WorkflowName { get; set; } = "";

    public int WorkflowId { get; set; }
    public int WorkflowVersion { get; set; }

    [MaxLength(200)]
    public string? ActiveJobId { get; set; }
    public DateTime? ActiveJobStartedAt { get; set; }

    [MaxLength(500)]
    public string? DashboardUrl { get; set; }

    /// <summary>Device health counts.</summary>
    public int DeviceHealthyCount { get; set; }
    public int DeviceAttentionCount { get; set; }
    public int DeviceTotalCount { get; set; }

    /// <summary>
    /// IsOffline and EffectiveStatus both read this, so a stored Status shows as "Offline" once
    /// this is more than 90 seconds old.
    /// </summary>
    public DateTime LastHeartbeatAt { get; set; }

    /// <summary>True when the last heartbeat is older than 90 seconds.</summary>
    public bool IsOffline => CloudDateTime.IsOlderThan(LastHeartbeatAt, TimeSpan.FromSeconds(90));

    /// <summary>Status for UI — "Offline" when heartbeat is stale.</summary>
    public string EffectiveStatus => IsOffline ? "Offline" : Status;
}
