/*
 * Enums for last-run outcome, missed-run handling and firing mode; names assigned from another
 * member are aliases with the same value.
 */
namespace Dalsavik.Core.Engine;

public enum LastRunResult
{
    Unknown,
    Success,
    Failed,
    Cancelled
}

public enum MissedRunPolicy
{
    Skip,
    RunImmediately,
    MarkMissed,
    RunOnce = RunImmediately, LogAndSkip = MarkMissed
}

public enum ScheduleType
{
    OneTime,
    Recurring,
    // Manual schedules never fire on their own.
    Manual,
    DateTime = OneTime, Once = OneTime
}
