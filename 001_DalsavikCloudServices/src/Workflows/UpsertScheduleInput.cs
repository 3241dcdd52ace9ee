/*
 * Holds fields for creating or updating a schedule; ScheduleType and the string StartDateTimeUtc
 * must be set, the rest may be omitted.
 */
namespace Dalsavik.Cloud.Services.Workflows;

public sealed class UpsertScheduleInput
{
    public required string ScheduleType { get; init; }
    public required string StartDateTimeUtc { get; init; }
    public string TimeZone { get; init; }
    public string? CronExpression { get; init; }
    public string MissedRunPolicy { get; init; }
    public bool? IsEnabled { get; init; }
}
