/*
 * Serves the activity log through two GET endpoints, one listing every action the store returns
 * and one fetching a single action by id. Both check for a signed-in session first, and both shape
 * each action through Map.
 */
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Services.Activity;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// UI activity log: what each request tagged with an <c>X-Action-Id</c> header logged
/// (<see cref="ActivityLogStore"/>, newest 200 actions). Signed-in users only.
/// </summary>
[ApiController]
[Route("api/activity")]
public class ActivityController : ControllerBase
{
    private readonly ActivityLogStore _logStore;
    private readonly IUserSessionService _sessions;

    public ActivityController(ActivityLogStore logStore, IUserSessionService sessions)
    {
        _logStore = logStore;
        _sessions = sessions;
    }

    [HttpGet]
    public IActionResult List()
    {
        // Require yields a non-null result when there is no valid session, and that result is
        // returned unchanged, so the store is never read for anonymous callers.
        var (_, denied) = AuthorizationHelper.Require(Request, _sessions);
        if (denied is not null) return denied;
        return Ok(_logStore.GetAll().Select(Map));
    }

    [HttpGet("{actionId}")]
    public IActionResult Get(string actionId)
    {
        var (_, denied) = AuthorizationHelper.Require(Request, _sessions);
        if (denied is not null) return denied;
        var action = _logStore.TryGet(actionId);
        // An id the store does not know gives 404, with the id echoed in the error text.
        return action is null ? NotFound(new { error = $"No activity for action '{actionId}'." }) : Ok(Map(action));
    }

    /// <summary>
    /// Projects the action into an anonymous object so the JSON field names are fixed here rather
    /// than by ActivityActionContext.
    /// </summary>
    private static object Map(ActivityActionContext a) => new
    {
        actionId = a.ActionId,
        label = a.Label,
        startedAt = a.StartedAt,
        finishedAt = a.FinishedAt,
        outcome = a.Outcome,
        entries = a.GetEntries(),
    };
}
