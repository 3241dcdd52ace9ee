using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Services.Activity;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// Declares no actions. It only holds the activity store and the session service.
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
}
