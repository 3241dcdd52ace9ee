/*
 * Plain settings and bookkeeping for one workflow's schedule: its type and start time, a cron
 * expression, a time zone defaulting to "UTC", the missed-run policy, and last and next run
 * fields. It has no logic of its own.
 */
namespace Dalsavik.Core.Engine;

public class WorkflowSchedule
{
    public int WorkflowId { get; set; }
    public bool IsEnabled { get; set; }
    public ScheduleType ScheduleType { get; set; }
    public DateTime StartDateTimeUtc { get; set; }
    public string? CronExpression { get; set; }
    public string TimeZone { get; set; } = "UTC";
    public MissedRunPolicy MissedRunPolicy { get; set; }
    public DateTime? LastRunAt { get; set; }
    public LastRunResult? LastRunResult { get; set; }
    public DateTime? NextRunAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string CreatedBy { get; set; } = "system";
}
