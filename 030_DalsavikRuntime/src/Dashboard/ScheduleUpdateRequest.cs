/*
 * Request bodies for changing a schedule: one carries only an enabled flag; the other carries the
 * whole schedule as strings, with IsEnabled nullable.
 */
namespace Dalsavik.Runtime.Dashboard;

public sealed class ScheduleEnabledRequest
{
	public bool IsEnabled { get; init; }
}

public sealed class RuntimeScheduleUpdateRequest
{
	public string ScheduleType { get; init; } = "OneTime";
	public string StartDateTimeUtc { get; init; } = string.Empty;
	public string? TimeZone { get; init; }
	public string? CronExpression { get; init; }
	public string? MissedRunPolicy { get; init; }
	public bool? IsEnabled { get; init; }
}
