using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Core.Events;

namespace Dalsavik.Runtime.Events;

/// <summary>Body of an ingress message (HTTP JSON or MQTT JSON).</summary>
public sealed class AgentEventRequest
{
    /// <summary>Event type matched against the manifest's event routes, e.g. "order.received".</summary>
    public string? Type { get; set; }
    public int? WorkflowId { get; set; }
    public string? WorkflowName { get; set; }
    /// <summary>Run to resume (with <see cref="EventName"/>).</summary>
    public string? RunId { get; set; }
    /// <summary>Set only to resume a run that waits for this event.</summary>
    public string? EventName { get; set; }
    /// <summary>Used as idempotency key for the started run.</summary>
    public string? CorrelationId { get; set; }
    public JsonElement? Payload { get; set; }
}

/// <summary>
/// HTTP event ingress: starts a workflow run or resumes a run waiting for an event. Callers
/// authenticate with X-Agent-Token / Bearer when a token is known, else only loopback is accepted.
/// </summary>
[ApiController]
[Route("api/agent")]
public sealed class AgentEventController(EventIngressAuth auth, IEventRouter router) : ControllerBase
{
    /// <summary>Start the workflow (event routes and workflowId/workflowName pick which one).</summary>
    [HttpPost("event")]
    public Task<IActionResult> Event([FromBody] AgentEventRequest? request, CancellationToken ct) => RouteAsync(request, "event", resume: false, ct);

    /// <summary>Same as /event, under the name external systems use for inbound messages.</summary>
    [HttpPost("in")]
    public Task<IActionResult> In([FromBody] AgentEventRequest? request, CancellationToken ct) => RouteAsync(request, "in", resume: false, ct);

    /// <summary>Resume a run in AwaitingEvent: eventName (and runId) are required.</summary>
    [HttpPost("resume")]
    public Task<IActionResult> Resume([FromBody] AgentEventRequest? request, CancellationToken ct) => RouteAsync(request, "resume", resume: true, ct);

    private async Task<IActionResult> RouteAsync(AgentEventRequest? request, string defaultType, bool resume, CancellationToken ct)
    {
        if (!auth.IsEnabled)
            return NotFound(new { error = "Event ingress is disabled on this agent." });
        if (!auth.IsAuthorized(HttpContext))
            return Unauthorized(new { error = "A valid X-Agent-Token is required." });

        request ??= new AgentEventRequest();
        if (resume && string.IsNullOrWhiteSpace(request.EventName))
            return BadRequest(new { error = "eventName is required to resume a run." });
        if (string.IsNullOrWhiteSpace(request.Type))
            request.Type = defaultType;

        var result = await router.RouteAsync(AgentIngressMessageParser.FromHttpRequest(request), ct);
        return result.Status switch
        {
            EventRouterStatus.Accepted => Accepted(new { action = result.Action, runId = result.RunId }),
            EventRouterStatus.NotMatched => NotFound(new { error = result.Message }),
            EventRouterStatus.Conflict => Conflict(new { error = result.Message }),
            _ => BadRequest(new { error = result.Message }),
        };
    }
}
