using Microsoft.AspNetCore.Mvc;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// Bulk schedule read so callers can fetch every schedule at once,
/// instead of issuing one GET per workflow.
///
/// Returns only schedules that exist; workflows without a schedule are simply
/// absent from the response.
/// </summary>
[ApiController]
[Route("api/schedules")]
public class ScheduleSummaryController : ControllerBase
{
    private IWorkflowScheduleStore _store;
    private IUserSessionService _sessions;

    public ScheduleSummaryController(IWorkflowScheduleStore store, IUserSessionService sessions)
    {
        _store = store;
        _sessions = sessions;
    }

    [HttpGet("summary")]
    public async Task<IActionResult> Summary()
    {
        var (_, denied) = AuthorizationHelper.Require(Request, _sessions);
        if (denied is not null) return denied;
        System.Collections.Generic.IReadOnlyList<WorkflowSchedule> all = await _store.GetAllAsync();
        var rows = all.Select(s => new
        {
            workflowId     = s.WorkflowId,
            isEnabled      = s.IsEnabled,
            nextRunAt      = s.NextRunAt?.ToString("O"),
            lastRunAt      = s.LastRunAt?.ToString("O"),
            lastRunResult  = s.LastRunResult?.ToString(),
            cronExpression = s.CronExpression,
            scheduleType   = s.ScheduleType.ToString(),
        });
        return Ok(new { schedules = rows });
    }
}
