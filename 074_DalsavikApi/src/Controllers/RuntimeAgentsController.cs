/*
 * Serves the HTTP endpoints that runtime agents call and that signed-in users call to inspect and
 * steer them. Agents post heartbeats and metric batches, authenticated either by an agent-kind
 * bearer session bound to their id or by an X-Agent-Token header. Each heartbeat records command
 * results, activity, log lines and status in the local stores, then returns up to ten pending
 * commands. User-facing reads take the agents the session user owns in the local registry and
 * merge them with agent records fetched from the cloud service using the caller's bearer token; on
 * an id clash the cloud entry wins. Status changes and activity go to every connected hub client
 * as "WorkflowEvent" messages, and deletion and log export use the same ownership lookup.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Dalsavik.Api.Models;
using Dalsavik.Api.Services;
using Dalsavik.Api.Services.Cloud;
using Dalsavik.Api.Services.Notifications;
using Dalsavik.Api.Services.RateLimiting;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Metrics;
using Dalsavik.Core.Notifications;

namespace Dalsavik.Api.Controllers;

[ApiController]
[Route("api/agents")]
public class RuntimeAgentsController : ControllerBase
{
    private readonly IRuntimeAgentRegistry _registry;
    private readonly IAgentTokenStore _tokenStore;
    private readonly IAgentCommandStore _commandStore;
    private readonly IAgentActivityStore _activityStore;
    private readonly IAgentLogStore _logStore;
    private readonly AgentLogExportService _logExport;
    /// <summary>
    /// Shared by the metric and heartbeat endpoints; keys are prefixed per endpoint
    /// ("agent-metrics:" and "agent-heartbeat:") plus the agent id, so each agent has a separate
    /// budget for each endpoint.
    /// </summary>
    private readonly InProcessRateLimiter _rateLimiter;
    /// <summary>
    /// Events sent through this hub go to Clients.All, so every connected client receives every
    /// agent's status, activity and deletion events.
    /// </summary>
    private readonly IHubContext<WorkflowHub> _hub;
    private readonly IUserSessionService _sessions;
    private readonly IUserRegistry _users;
    private readonly IMetricStore _metrics;
    /// <summary>
    /// Used to forward agent list and delete calls to the cloud service with the caller's own
    /// bearer token, and to read the plan limit when the cloud list is unavailable.
    /// </summary>
    private readonly CloudAuthClient _cloudAuth;
    private readonly ILogger<RuntimeAgentsController> _log;

    public RuntimeAgentsController(
        IRuntimeAgentRegistry registry,
        IAgentTokenStore tokenStore,
        IAgentCommandStore commandStore,
        IAgentActivityStore activityStore,
        IAgentLogStore logStore,
        AgentLogExportService logExport,
        InProcessRateLimiter rateLimiter,
        IHubContext<WorkflowHub> hub,
        IUserSessionService sessions,
        IUserRegistry users,
        IMetricStore metrics,
        CloudAuthClient cloudAuth,
        ILogger<RuntimeAgentsController> log)
    {
        _registry = registry;
        _tokenStore = tokenStore;
        _commandStore = commandStore;
        _activityStore = activityStore;
        _logStore = logStore;
        _logExport = logExport;
        _rateLimiter = rateLimiter;
        _hub = hub;
        _sessions = sessions;
        _users = users;
        _metrics = metrics;
        _cloudAuth = cloudAuth;
        _log = log;
    }

    /// <summary>Batch metric upload from agents.</summary>
    [HttpPost("metrics/samples")]
    public async Task<IActionResult> IngestMetricSamples([FromBody] List<AgentMetricSampleDto>? samples)
    {
        // A null body and an empty array are both rejected before any rate limiting or
        // authentication takes place.
        if (samples is null || samples.Count == 0)
            return BadRequest(new { error = "samples required." });

        // The agent id comes from the first sample with a non-blank AgentId, and the X-Agent-Id
        // header is read only when no sample has one; every stored sample is then stamped with
        // this single id, even samples that named a different agent.
        var agentId = samples
                          .Select(s => s.AgentId)
                          .FirstOrDefault(a => !string.IsNullOrWhiteSpace(a))
                      ?? Request.Headers["X-Agent-Id"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(agentId))
            return BadRequest(new { error = "agentId required." });

        // The workflow id is used only for authentication; if the first non-blank value is missing
        // or not an integer (for example "abc"), workflowId stays 0, and a token bound to a
        // non-zero workflow then fails the check.
        var wfRaw = samples.Select(s => s.WorkflowId).FirstOrDefault(w => !string.IsNullOrWhiteSpace(w));
        var workflowId = 0;
        if (int.TryParse(wfRaw, out var parsedWf))
            workflowId = parsedWf;

        var rateKey = $"agent-metrics:{agentId}";
        // Allows 30 uploads per minute for each agent id, and this check runs before
        // authentication.
        if (!_rateLimiter.TryAcquire(rateKey, maxRequests: 30, TimeSpan.FromMinutes(1)))
            return StatusCode(StatusCodes.Status429TooManyRequests, new { error = "Too many metric uploads." });

        // On success OwnerId is the session user id or the token owner, and it is stamped on every
        // stored sample.
        var auth = TryAuthenticateHeartbeat(agentId, workflowId);
        if (auth.Result is not null)
            return auth.Result;

        foreach (var s in samples)
        {
            // Samples with a blank name are skipped silently; the count at the end uses the same
            // test, so it equals the number of samples queued.
            if (string.IsNullOrWhiteSpace(s.Name))
                continue;
            // The sample keeps its own raw WorkflowId string, not the parsed integer; missing tags
            // become "{}", and a missing timestamp becomes the receive time.
            _metrics.Enqueue(new MetricSample
            {
                Name = s.Name.Trim(),
                Value = s.Value,
                Unit = s.Unit,
                TagsJson = string.IsNullOrWhiteSpace(s.TagsJson) ? "{}" : s.TagsJson!,
                TimestampUtc = s.TimestampUtc ?? DateTime.UtcNow,
                AgentId = agentId,
                WorkflowId = s.WorkflowId,
                RunId = s.RunId,
                OwnerId = auth.OwnerId,
                SyncedAtUtc = DateTime.UtcNow,
            });
        }

        // The flush runs before the response, so a successful reply means the queued samples were
        // handed to the metric store's flush.
        await _metrics.FlushAsync();
        return Ok(new { accepted = true, count = samples.Count(s => !string.IsNullOrWhiteSpace(s.Name)) });
    }

    [HttpPost("heartbeat")]
    public async Task<IActionResult> Heartbeat([FromBody] RuntimeAgentHeartbeat? payload)
    {
        if (payload is null || string.IsNullOrWhiteSpace(payload.AgentId))
            return BadRequest(new { error = "AgentId is required." });

        _log.LogDebug("[AgentHeartbeat] Received from agent '{Id}' workflow={WorkflowId} status={Status}",
            payload.AgentId, payload.WorkflowId, payload.Status);

        // The heartbeat limit comes from RateLimitPolicy and is keyed on the agent id from the
        // payload, checked before authentication.
        var rateKey = $"agent-heartbeat:{payload.AgentId}";
        if (!_rateLimiter.TryAcquire(rateKey, RateLimitPolicy.AgentHeartbeat.Max, RateLimitPolicy.AgentHeartbeat.Window))
        {
            _log.LogWarning("[AgentHeartbeat] Rate limit exceeded for agent '{Id}'.", payload.AgentId);
            return StatusCode(StatusCodes.Status429TooManyRequests, new { error = "Too many heartbeats. Maximum 10 per minute per agent." });
        }

        // Authenticates against the payload's integer WorkflowId; if a token is bound to a
        // workflow, the two ids must match.
        var authResult = TryAuthenticateHeartbeat(payload.AgentId, payload.WorkflowId);
        if (authResult.Result is not null)
            return authResult.Result;

        var ownerId = authResult.OwnerId;

        // Command results are processed before RecordHeartbeat. Each one closes the command in the
        // store, writes a CommandCompleted or CommandFailed activity entry, and pushes a hub
        // event; when the agent sends no message, a default text is used.
        if (payload.CommandResults is { Count: > 0 })
        {
            foreach (var result in payload.CommandResults)
            {
                _commandStore.Complete(result.CommandId, result.Success, result.Message);
                _activityStore.Record(
                    payload.AgentId,
                    result.Success ? "CommandCompleted" : "CommandFailed",
                    result.Message ?? (result.Success ? "Command completed." : "Command failed."),
                    result.Success ? "success" : "error",
                    commandId: result.CommandId);
                // Awaited inside the loop, so hub pushes go out one at a time in payload order.
                await PushActivityAsync(payload.AgentId, payload.DisplayName, payload.WorkflowId, payload.WorkflowName,
                    result.Message ?? "Command finished.", result.Success ? "success" : "error");
            }
        }

        // Activity events are stored with the agent's own timestamp and severity, then pushed to
        // the hub one by one.
        if (payload.ActivityEvents is { Count: > 0 })
        {
            foreach (var evt in payload.ActivityEvents)
            {
                _activityStore.Record(
                    payload.AgentId,
                    evt.EventType,
                    evt.Message,
                    evt.Severity,
                    evt.CommandId,
                    evt.JobId,
                    evt.Timestamp);
                await PushActivityAsync(payload.AgentId, payload.DisplayName, payload.WorkflowId, payload.WorkflowName,
                    evt.Message, evt.Severity);
            }
        }

        if (payload.LogLines is { Count: > 0 })
            _logStore.Append(payload.AgentId, payload.DisplayName, payload.WorkflowName, payload.LogLines);

        // Returns the updated agent, whether its status changed and the previous status; a status
        // event is pushed only when the status changed.
        var (agent, statusChanged, previousStatus) = _registry.RecordHeartbeat(payload, ownerId);

        if (statusChanged)
        {
            _log.LogInformation("[AgentHeartbeat] Agent '{Name}' ({Id}) {Prev} → {Status} (job={JobId})",
                agent.DisplayName, agent.AgentId, previousStatus, agent.Status, agent.ActiveJobId ?? "none");
            await PushStatusChangedAsync(agent, previousStatus.ToString());
        }

        // An Idle report asks the command store to release incomplete Shutdown commands for this
        // agent before pending commands are read.
        if (payload.Status == AgentStatus.Idle)
            _commandStore.ReleaseIncompleteShutdowns(payload.AgentId);

        // Takes at most 10 pending commands and drops Shutdown while the agent reports Idle.
        // Dropped commands are not marked picked up here, so they stay in the store for a later
        // heartbeat.
        var pending = _commandStore.GetPending(payload.AgentId, 10)
            .Where(c => !ShouldDeferShutdown(c.CommandType, payload.Status))
            .ToList();
        // Only commands actually returned in this response are marked picked up.
        foreach (var cmd in pending)
            _commandStore.MarkPickedUp(cmd.Id);

        return Ok(new
        {
            acknowledged = true,
            serverTime = DateTime.UtcNow,
            commands = pending.Select(c => new { c.Id, type = c.CommandType, c.Payload }),
        });
    }

    /// <summary>
    /// Case-insensitive: "shutdown" with an Idle report is deferred, while the same command with a
    /// Busy report is delivered.
    /// </summary>
    private static bool ShouldDeferShutdown(string commandType, AgentStatus reportedStatus) =>
        commandType.Equals("Shutdown", StringComparison.OrdinalIgnoreCase)
        && reportedStatus == AgentStatus.Idle;

    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        // With no session user, the local list is empty and only cloud entries (if any) are
        // returned.
        var sessionUser = await AccountAccess.TryGetSessionUserAsync(HttpContext, _sessions, _users);
        var agents = await ListAgentsForUserAsync(sessionUser);
        // Agents registered under the system owner id are left out here; GetPlan lists them
        // instead.
        var localOnly = agents
            .Where(a => !string.Equals(a.OwnerId, CloudAuthDefaults.SystemOwnerId, StringComparison.Ordinal))
            .ToList();
        var dtos = localOnly.Select(MapToDto).Cast<object>().ToList();

        // A failed or skipped cloud fetch yields an empty list, so the response then holds only
        // local agents.
        var (cloudDtos, _) = await FetchCloudAgentDtosAsync();
        var merged = MergeAgentDtos(dtos, cloudDtos);

        // The debug output reports the local count only, not the merged count returned to the
        // caller.
        System.Diagnostics.Debug.WriteLine($"[Agents] GET /api/agents returning {dtos.Count} agent(s).");
        foreach (var a in localOnly)
        {
            var eff = RuntimeAgentStatusHelper.GetEffectiveStatus(a);
            System.Diagnostics.Debug.WriteLine($"[Agents]   {a.DisplayName}: stored={a.Status} effective={eff} stale={RuntimeAgentStatusHelper.IsStale(a.LastHeartbeatAt)}");
        }

        return Ok(merged);
    }

    [HttpGet("plan")]
    public async Task<IActionResult> GetPlan()
    {
        // When the cloud list loads, this endpoint returns a merged agent array rather than a plan
        // object, so callers get different JSON shapes depending on cloud availability.
        var (cloudDtos, cloudOk) = await FetchCloudAgentDtosAsync();
        if (cloudOk)
        {
            var localDtos = _registry.GetAll(CloudAuthDefaults.SystemOwnerId)
                .Where(a => !RuntimeAgentRelocation.IsStaleWrongLocalCloudId(a))
                .ToList();
            var merged = MergeAgentDtos(localDtos.Select(MapToDto), cloudDtos);
            return Ok(merged);
        }

        // Fallback when the cloud list is unavailable: a positive device limit from the cloud auth
        // client is returned as the plan.
        var (limit, maxDevices) = await _cloudAuth.FetchPlanLimitAsync();
        if (maxDevices > 0)
            return Ok(new { maxDevices, planName = (string?)null });

        var agents = _registry.GetAll(CloudAuthDefaults.SystemOwnerId)
            .Where(a => !RuntimeAgentRelocation.IsStaleWrongLocalCloudId(a))
            .ToList();
        var count = agents.Count;
        // Without a known limit, the local system-owner agent count is reported, with a minimum of
        // 1; zero agents gives maxDevices 1.
        return Ok(new { maxDevices = Math.Max(1, count), planName = (string?)null });
    }

    [HttpPost("purge-stale")]
    public async Task<IActionResult> PurgeStale()
    {
        var sessionUser = await AccountAccess.TryGetSessionUserAsync(HttpContext, _sessions, _users);
        if (sessionUser is null)
            return Unauthorized(new { error = "Sign in required." });

        // If no registry owner id can be resolved, nothing is removed and deleted is 0.
        var ownerId = await AccountAccess.ResolveRegistryOwnerIdAsync(HttpContext, _sessions, _users);
        // Count runs Remove for each stale agent and counts only the removals that return true, so
        // deleted is the number actually removed.
        var deleted = ownerId is not null
            ? _registry.GetAll(ownerId)
                .Where(a => RuntimeAgentStatusHelper.IsStale(a.LastHeartbeatAt))
                .Count(a => _registry.Remove(a.AgentId, ownerId))
            : 0;
        // The agent list is read after the purge, so the response shows what remains.
        var localForUser = await ListAgentsForUserAsync(sessionUser);
        var localOnly = localForUser
            .Where(a => !string.Equals(a.OwnerId, CloudAuthDefaults.SystemOwnerId, StringComparison.Ordinal))
            .ToList();
        // Starts true whenever a non-empty bearer is present. When there are no local agents, it
        // is narrowed to whether the cloud list loaded with at least one agent; for example, a
        // bearer with an empty cloud list gives false.
        var hasCloudSession = ExtractBearer() is { Length: > 0 };
        if (localOnly.Count == 0 && hasCloudSession)
        {
            var cloud = await FetchCloudAgentDtosAsync();
            hasCloudSession = cloud.Ok && cloud.Items.Count > 0;
        }

        return Ok(new { deleted, agents = localOnly.Select(MapToDto), hasCloudSession });
    }

    [HttpGet("{agentId}")]
    public async Task<IActionResult> GetOne(string agentId)
    {
        // Local agents the user owns are checked first; cloud records are consulted only when no
        // local match exists.
        var sessionUser = await AccountAccess.TryGetSessionUserAsync(HttpContext, _sessions, _users);
        var agent = await FindAgentForUserAsync(sessionUser, agentId);
        if (agent is not null)
            return Ok(MapToDto(agent));

        var (cloudDtos, _) = await FetchCloudAgentDtosAsync();
        // Cloud records are matched on their agentId field case-insensitively, and the cloud JSON
        // is returned unchanged.
        var match = cloudDtos.FirstOrDefault(d =>
            string.Equals(ExtractAgentIdFromDto(d), agentId, StringComparison.OrdinalIgnoreCase));
        return match is null
            ? NotFound(new { error = $"Agent '{agentId}' not found." })
            : Ok(match);
    }

    [HttpGet("{agentId}/activity")]
    public async Task<IActionResult> GetActivity(string agentId, [FromQuery] int limit = 50)
    {
        var sessionUser = await AccountAccess.TryGetSessionUserAsync(HttpContext, _sessions, _users);
        var agent = await FindAgentForUserAsync(sessionUser, agentId);
        // Only agents in the caller's owned list are visible; anyone else, including an anonymous
        // caller, gets 404.
        if (agent is null)
            return NotFound(new { error = $"Agent '{agentId}' not found." });

        // The limit is passed to the activity store unchanged.
        var history = _activityStore.GetRecent(agentId, limit);
        // Returns a one-element array that wraps the agent's metadata and its event list.
        return Ok(new[]
        {
            new
            {
                agentId,
                displayName = agent.DisplayName,
                workflowId = agent.WorkflowId,
                workflowName = agent.WorkflowName,
                workflowVersion = agent.WorkflowVersion,
                events = history.Select(e => new
                {
                    id = e.Id,
                    eventType = e.EventType,
                    message = e.Message,
                    severity = e.Severity,
                    timestamp = e.Timestamp,
                    commandId = e.CommandId,
                    jobId = e.JobId,
                }),
            },
        });
    }

    [HttpGet("{agentId}/commands")]
    public async Task<IActionResult> GetCommands(string agentId, [FromQuery] int limit = 20)
    {
        var sessionUser = await AccountAccess.TryGetSessionUserAsync(HttpContext, _sessions, _users);
        var agent = await FindAgentForUserAsync(sessionUser, agentId);
        if (agent is null)
            return NotFound(new { error = $"Agent '{agentId}' not found." });

        var history = _commandStore.GetRecent(agentId, limit);
        return Ok(history.Select(c => new
        {
            id = c.Id,
            commandType = c.CommandType,
            payload = c.Payload,
            createdAt = c.CreatedAt,
            pickedUpAt = c.PickedUpAt,
            completedAt = c.CompletedAt,
            success = c.Success,
            resultMessage = c.ResultMessage,
        }));
    }

    [HttpPost("{agentId}/commands")]
    public async Task<IActionResult> EnqueueCommand(string agentId, [FromBody] EnqueueAgentCommandRequest? body)
    {
        if (body is null || string.IsNullOrWhiteSpace(body.CommandType))
            return BadRequest(new { error = "CommandType is required." });

        var sessionUser = await AccountAccess.TryGetSessionUserAsync(HttpContext, _sessions, _users);
        var agent = await FindAgentForUserAsync(sessionUser, agentId);
        if (agent is null)
            return NotFound(new { error = $"Agent '{agentId}' not found." });

        // Being able to see an agent is not enough for lifecycle commands; CanControlAgent decides
        // whether this user may send them.
        var canControl = sessionUser is not null && AccountAccess.CanControlAgent(sessionUser, agent);

        var normalized = body.CommandType.Trim();
        // AllowedCommands uses the default case-sensitive comparer, so matching goes through
        // FirstOrDefault with OrdinalIgnoreCase; the canonical spelling is what gets stored, for
        // example " pause " becomes "Pause".
        var matchedCommand = AllowedCommands.FirstOrDefault(c => c.Equals(normalized, StringComparison.OrdinalIgnoreCase));

        if (matchedCommand is null)
            return BadRequest(new { error = "Unsupported command t", allowed = AllowedCommands.ToArray() });

        // Lifecycle commands need control rights, while the other allowed commands only need the
        // agent to be visible to the caller.
        if (!canControl && LifecycleCommands.Contains(matchedCommand))
            return StatusCode(StatusCodes.Status403Forbidden, new { error = "Only the agent owner can send lifecycle commands." });

        // The store returns the new command id, which links the queued activity entry to the later
        // completion reported in a heartbeat.
        var commandId = _commandStore.Enqueue(agentId, matchedCommand, body.Payload);

        _activityStore.Record(
            agentId,
            AgentActivityEventTypes.CommandQueued,
            $"{matchedCommand} queued.",
            severity: "info",
            commandId: commandId);

        await PushActivityAsync(agentId, agent.DisplayName, agent.WorkflowId, agent.WorkflowName,
            $"{matchedCommand} queued.", "info");

        // Responds 202 because the agent fetches commands on its next heartbeat; an effective
        // status of Idle selects the online hint, and any other status selects the
        // queued-until-connect hint.
        return Accepted(new
        {
            queued = true,
            commandId,
            commandType = matchedCommand,
            deliveryHint = RuntimeAgentStatusHelper.GetEffectiveStatus(agent) == AgentStatus.Idle
                ? "Agent is online — command will complete after the next poll cycle."
                : "Agent is offline — command stays queued until the agent connects.",
        });
    }

    [HttpDelete("{agentId}")]
    public async Task<IActionResult> Delete(string agentId)
    {
        var sessionUser = await AccountAccess.TryGetSessionUserAsync(HttpContext, _sessions, _users);
        if (sessionUser is null)
            return Unauthorized(new { error = "Sign in required." });
        var localAgent = await FindAgentForUserAsync(sessionUser, agentId);
        // Control rights are computed from the locally found agent, which is null when the user
        // does not own one with this id.
        var canControl = AccountAccess.CanControlAgent(sessionUser, localAgent);

        // The cloud delete runs before the local permission check; a Failed outcome returns 502
        // and leaves the local registry unchanged.
        var cloud = await TryDeleteCloudAgentAsync(agentId);
        if (cloud.Outcome == CloudDeleteOutcome.Failed)
            return StatusCode(502, new { error = cloud.Error ?? "Could not remove this agent from Dalsavik Cloud." });

        if (!canControl)
            return NotFound(new { error = $"Agent '{agentId}' not found." });

        // The agent is read before removal so its display name is still available for the
        // broadcast event.
        var removedAgent = _registry.Get(agentId);
        var removed = _registry.Remove(agentId) ? removedAgent : null;
        // Returns 404 when nothing was removed locally and the cloud also answered 404.
        if (removed is null && cloud.Outcome == CloudDeleteOutcome.NotFound)
            return NotFound(new { error = $"Agent '{agentId}' not found." });

        if (removed is not null)
            _commandStore.ReleaseIncompleteShutdowns(agentId);

        // The hub send is started but not awaited, so the response does not wait for delivery to
        // clients.
        _ = _hub.Clients.All.SendAsync("WorkflowEvent", new WorkflowEvent
        {
            EventType = WorkflowEventType.AgentDeleted,
            Severity = "info",
            AgentId = agentId,
            AgentDisplayName = removed?.DisplayName,
            Message = $"Agent \"{removed?.DisplayName ?? agentId}\" removed.",
        });

        return Ok(new { deleted = true, cloudDeleted = cloud.Outcome == CloudDeleteOutcome.Deleted });
    }

    [HttpGet("logs/export")]
    public async Task<IActionResult> ExportAllLogs([FromQuery] string? agentId, [FromQuery] int days = 7)
    {
        var sessionUser = await AccountAccess.TryGetSessionUserAsync(HttpContext, _sessions, _users);
        RuntimeAgentInfo? agent = null;
        // When an agent id is given, it must be one the caller owns; otherwise the request gets
        // 404 before any files are read.
        if (!string.IsNullOrWhiteSpace(agentId))
        {
            agent = await FindAgentForUserAsync(sessionUser, agentId);
            if (agent is null)
                return NotFound(new { error = $"Agent '{agentId}' not found." });
        }

        // ReadAllLogs is lazy, so the filters below run while the day files are being read.
        var logs = ReadAllLogs();
        if (!string.IsNullOrWhiteSpace(agentId))
            logs = logs.Where(l => string.Equals(l.AgentId, agentId, StringComparison.OrdinalIgnoreCase));
        else
        {
            // Without an agent id, the logs are limited to the ids the caller owns, matched
            // case-insensitively.
            var ownedAgentIds = (await ListAgentsForUserAsync(sessionUser))
                .Select(a => a.AgentId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            logs = logs.Where(l => l.AgentId is not null && ownedAgentIds.Contains(l.AgentId));
        }

        // Clamped to between 1 and 30, so 90 becomes 30 and 0 becomes 1; the clamped value drives
        // both the cutoff and the file name.
        days = Math.Clamp(days, 1, 30);
        var cutoff = DateTime.UtcNow.AddDays(-days);
        // Lines older than the cutoff are dropped and the rest are sorted newest first; JobId is
        // null here because ReadAllLogs never sets it.
        var logLines = logs.Select(l => new AgentLogLine
        {
            Timestamp = l.Timestamp,
            Level = l.Level,
            Message = l.Message,
            ServiceId = l.ServiceId,
            JobId = l.JobId,
        }).Where(l => l.Timestamp >= cutoff).OrderByDescending(l => l.Timestamp).ToList();

        // With an agent id, up to 10000 recent entries for that agent are used as returned by the
        // store; the cutoff filter and newest-first sort at the end of the else branch apply only
        // to the all-agents path.
        var activity = new List<AgentActivityEntry>();
        if (!string.IsNullOrWhiteSpace(agentId))
            activity = _activityStore.GetRecent(agentId, limit: 10000).ToList();
        else
        {
            var sessionUserForExport = await AccountAccess.TryGetSessionUserAsync(HttpContext, _sessions, _users);
            var myAgents = await ListAgentsForUserAsync(sessionUserForExport);
            // The all-agents path collects up to 5000 recent entries for each owned agent before
            // filtering by the cutoff.
            foreach (var a in myAgents)
                activity.AddRange(_activityStore.GetRecent(a.AgentId, limit: 5000));
            activity = activity.Where(a => a.Timestamp >= cutoff).OrderByDescending(a => a.Timestamp).ToList();
        }

        var exportPayload = new
        {
            exportedAt = DateTime.UtcNow,
            days,
            agent = agentId,
            agentName = agent?.DisplayName,
            activity = activity.Select(e => new
            {
                id = e.Id,
                agentId = e.AgentId,
                eventType = e.EventType,
                message = e.Message,
                severity = e.Severity,
                timestamp = e.Timestamp,
                commandId = e.CommandId,
                jobId = e.JobId,
            }),
            logs = logLines.Select(l => new
            {
                timestamp = l.Timestamp,
                level = l.Level,
                message = l.Message,
                serviceId = l.ServiceId,
                jobId = l.JobId,
            }),
        };

        // Characters that are invalid in file names are replaced, so agent id "pump/1" appears as
        // "pump_1" in the download name.
        var safeName = string.IsNullOrWhiteSpace(agentId)
            ? "all-agents"
            : SanitiseFileName(agentId);
        // The date is the UTC date of the export.
        var date = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var fileName = $"dalsavik-agent-logs-{safeName}-last{days}d-{date}.json";

        // Serialized straight to UTF-8 bytes and returned as a JSON file download with the built
        // name.
        return File(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(exportPayload), "application/json", fileName);
    }

    [HttpGet("{agentId}/logs/export")]
    public Task<IActionResult> ExportAgentLogs(string agentId, [FromQuery] int days = 7)
        => ExportAllLogs(agentId, days);

    /// <summary>
    /// Internal row shape for parsed log lines; AgentId comes from the store listing, not from the
    /// line itself.
    /// </summary>
    private sealed record AgentLogEntry(string AgentId, DateTime Timestamp, string Level, string Message, string? ServiceId, string? JobId);

    /// <summary>
    /// Every agent's log lines from the log store's day files (tab-separated: timestamp, level,
    /// source, message) of the last 30 days.
    /// </summary>
    private IEnumerable<AgentLogEntry> ReadAllLogs()
    {
        // Looks back 31 days, one more than the export's 30-day maximum, so files that hold
        // entries near the cutoff are still read.
        var since = DateTime.UtcNow.AddDays(-31);
        foreach (var agentId in _logStore.ListAgentIds())
            foreach (var path in _logStore.GetLogFilePaths(agentId, since))
                foreach (var line in System.IO.File.ReadLines(path))
                {
                    // Splits into at most four fields, so tabs inside the message stay in
                    // parts[3]; lines with fewer fields or an unparseable timestamp are skipped,
                    // and an empty source field becomes a null ServiceId.
                    var parts = line.Split('\t', 4);
                    // RoundtripKind keeps a trailing Z as UTC, and ToUniversalTime then treats
                    // timestamps with no zone as local time.
                    if (parts.Length == 4 && DateTime.TryParse(parts[0], null, System.Globalization.DateTimeStyles.RoundtripKind, out var ts))
                        yield return new AgentLogEntry(agentId, ts.ToUniversalTime(), parts[1], parts[3], string.IsNullOrEmpty(parts[2]) ? null : parts[2], null);
                }
    }

    private async Task<IReadOnlyList<RuntimeAgentInfo>> ListAgentsForUserAsync(User? sessionUser)
    {
        // Anonymous callers own nothing, which makes every ownership-checked endpoint return empty
        // results or 404 for them.
        if (sessionUser is null)
            return Array.Empty<RuntimeAgentInfo>();

        // Rereads the stored user so the latest account data is used, falling back to the session
        // copy when the lookup returns null.
        var account = await _users.GetUserAsync(sessionUser.UserId) ?? sessionUser;
        var ownerId = UserAccountRules.ResolveAccountOwnerId(account);
        var byId = new Dictionary<string, RuntimeAgentInfo>(StringComparer.OrdinalIgnoreCase);
        // Combines agents registered under the account owner id, the email and the user id; the
        // email and user id lists are read only when they differ from the owner id.
        AddAgents(_registry.GetAll(ownerId));
        if (!string.IsNullOrWhiteSpace(account.Email)
            && !string.Equals(account.Email, ownerId, StringComparison.OrdinalIgnoreCase))
            AddAgents(_registry.GetAll(account.Email));
        if (!string.Equals(account.UserId, ownerId, StringComparison.OrdinalIgnoreCase))
            AddAgents(_registry.GetAll(account.UserId));

        // Duplicates collapse on agent id without regard to case, with later sources overwriting
        // earlier ones, and the result is sorted by display name.
        return byId.Values.OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();

        void AddAgents(IEnumerable<RuntimeAgentInfo> items)
        {
            foreach (var a in items)
                byId[a.AgentId] = a;
        }
    }

    private async Task<RuntimeAgentInfo?> FindAgentForUserAsync(User? sessionUser, string? agentId)
    {
        // A blank id returns null without loading the agent list.
        if (string.IsNullOrWhiteSpace(agentId))
            return null;

        var agents = await ListAgentsForUserAsync(sessionUser);
        return agents.FirstOrDefault(a =>
            string.Equals(a.AgentId, agentId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the account owner id for a known user, the raw id for an unknown one, and null for a
    /// blank id.
    /// </summary>
    private async Task<string?> ResolveRegistryOwnerIdAsync(string? sessionUserId)
    {
        if (string.IsNullOrWhiteSpace(sessionUserId))
            return null;

        var user = await _users.GetUserAsync(sessionUserId);
        return user is not null ? UserAccountRules.ResolveAccountOwnerId(user) : sessionUserId;
    }

    private Task PushStatusChangedAsync(RuntimeAgentInfo agent, string previousStatus)
    {
        // The event reports the effective status rather than the stored one; job id and start time
        // are sent only when it is Busy, and an Error status raises the severity to warning.
        var effective = RuntimeAgentStatusHelper.GetEffectiveStatus(agent);
        var evt = new WorkflowEvent
        {
            EventType = WorkflowEventType.AgentStatusChanged,
            WorkflowId = agent.WorkflowId.ToString(),
            WorkflowName = agent.WorkflowName,
            AgentId = agent.AgentId,
            AgentDisplayName = agent.DisplayName,
            AgentPreviousStatus = previousStatus,
            AgentCurrentStatus = effective.ToString(),
            AgentActiveJobId = effective == AgentStatus.Busy ? agent.ActiveJobId : null,
            AgentJobStartedAt = effective == AgentStatus.Busy ? agent.ActiveJobStartedAt : null,
            Severity = effective == AgentStatus.Error ? "warning" : "info",
            Message = $"Agent \"{agent.DisplayName}\" is now {effective}",
        };

        return _hub.Clients.All.SendAsync("WorkflowEvent", evt);
    }

    private Task PushActivityAsync(string agentId, string? displayName, int workflowId, string? workflowName, string message, string severity)
    {
        var evt = new WorkflowEvent
        {
            EventType = WorkflowEventType.AgentActivity,
            WorkflowId = workflowId.ToString(),
            WorkflowName = workflowName,
            AgentId = agentId,
            AgentDisplayName = displayName,
            Severity = severity,
            Message = message,
        };
        return _hub.Clients.All.SendAsync("WorkflowEvent", evt);
    }

    /// <summary>
    /// Returns exactly one of two outcomes: a non-null Result holds the 401 response to send back,
    /// otherwise OwnerId is the owner to store with the data.
    /// </summary>
    private (string? OwnerId, IActionResult? Result) TryAuthenticateHeartbeat(string agentId, int workflowId)
    {
        // A bearer token, when present, takes priority; the X-Agent-Token header is not checked
        // even if the session is rejected.
        var bearer = BearerAuthHelper.TryExtractBearerToken(Request.Headers.Authorization.ToString());
        if (!string.IsNullOrWhiteSpace(bearer))
        {
            var session = _sessions.GetSession(bearer);
            // Only sessions of agent kind pass, so an ordinary user session cannot be used to post
            // heartbeats.
            if (session is null || session.Kind != SessionKind.Agent)
            {
                _log.LogWarning("[Heartbeat] Invalid or non-agent Bearer session from agent '{AgentId}'.", agentId);
                return (null, Unauthorized(new { error = "Agent session required. Pair the agent again at /pair." }));
            }

            // Unlike the case-insensitive lookups elsewhere, the bound agent id must match the
            // reported id exactly, including case.
            if (!string.Equals(session.BoundAgentId, agentId, StringComparison.Ordinal))
            {
                _log.LogWarning("[AgentHeartbeat] Session agent id mismatch — session={SessionAgent} payload={AgentId}.",
                    session.BoundAgentId, agentId);
                return (null, Unauthorized(new { error = "Session is bound to a different agent." }));
            }

            return (session.UserId, null);
        }

        // A missing token header becomes an empty string, which is passed to the token store for
        // validation.
        var agentToken = Request.Headers["X-Agent-Token"].FirstOrDefault() ?? string.Empty;
        if (!_tokenStore.TryValidateSecret(agentToken, out var exportToken) || exportToken is null)
        {
            _log.LogWarning(
                "[AgentHeartbeat] Missing auth from agent '{Id}' — pair at /pair or send legacy X-Agent-Token.",
                agentId);
            return (null, Unauthorized(new { error = "Authentication required. Pair the agent or provide a valid token." }));
        }

        // A token bound to workflow 12 rejects an agent reporting 0 or 13; a token with no
        // workflow binding accepts any workflow id.
        if (exportToken.WorkflowId is { } boundWorkflow && boundWorkflow != workflowId)
        {
            _log.LogWarning(
                "[AgentHeartbeat] Token {TokenId} is bound to workflow {BoundId} but agent '{AgentId}' reported {ReportedId}.",
                exportToken.TokenId, boundWorkflow, agentId, workflowId);
            return (null, Unauthorized(new { error = "Agent token does not match the exported workflow." }));
        }

        return (exportToken.OwnerId, null);
    }

    private static object MapToDto(RuntimeAgentInfo a)
    {
        // The DTO carries both the effective and the stored status. Job fields appear only when
        // the effective status is Busy, and the duration is truncated to whole seconds, so 90.9 s
        // becomes 90.
        var effective = RuntimeAgentStatusHelper.GetEffectiveStatus(a);
        return new
        {
            agentId = a.AgentId,
            displayName = a.DisplayName,
            workflowId = a.WorkflowId,
            workflowName = a.WorkflowName,
            workflowVersion = a.WorkflowVersion,
            status = effective.ToString(),
            storedStatus = a.Status.ToString(),
            activeJobId = effective == AgentStatus.Busy ? a.ActiveJobId : null,
            activeJobStartedAt = effective == AgentStatus.Busy ? a.ActiveJobStartedAt : null,
            activeJobDurationSeconds = effective == AgentStatus.Busy && a.ActiveJobDuration.HasValue
                ? (int)a.ActiveJobDuration.Value.TotalSeconds : (int?)null,
            dashboardUrl = a.DashboardUrl,
            dashboardUrlLocal = a.DashboardUrlLocal,
            registeredAt = StudioDateTime.ToUtcIso(a.RegisteredAt),
            lastHeartbeatAt = StudioDateTime.ToUtcIso(a.LastHeartbeatAt),
            isStale = RuntimeAgentStatusHelper.IsStale(a.LastHeartbeatAt),
            deviceHealth = a.DeviceHealth is { Total: > 0 } health
                ? new { health = health.Healthy, attention = health.Attention, serviceCount = health.Total }
                : null,
        };
    }

    private string? ExtractBearer()
    {
        var header = Request.Headers.Authorization.ToString();
        // The prefix match ignores case and the rest is trimmed, so "Bearer    " yields an empty
        // string, which callers treat the same as no token.
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return header["Bearer ".Length..].Trim();
        return null;
    }

    private static readonly HashSet<string> AllowedCommands = new()
    {
        "Run", "DryRun", "Cancel", "Approve", "Arm", "Pause", "Resume", "Shutdown",
    };

    /// <summary>
    /// Checked with Contains on the canonical spelling taken from AllowedCommands, so the
    /// case-sensitive default comparer still matches.
    /// </summary>
    private static readonly HashSet<string> LifecycleCommands = new()
    {
        "Pause", "Resume", "Shutdown",
    };

    /// <summary>
    /// Ok is false when there is no bearer, no cloud base URL, a failed or empty response, a
    /// non-array body, or any exception; in each of these cases the item list is empty.
    /// </summary>
    private async Task<(List<object> Items, bool Ok)> FetchCloudAgentDtosAsync()
    {
        var bearer = ExtractBearer();
        if (string.IsNullOrWhiteSpace(bearer) || _cloudAuth.ResolveBaseUrl() is null)
            return ([], false);

        try
        {
            // Forwards the caller's own bearer token, so the cloud returns only the agents that
            // token can see.
            var proxy = await _cloudAuth.ForwardAsync(HttpMethod.Get, "/api/agents", body: null, bearerToken: bearer);
            if (!proxy.Ok || string.IsNullOrWhiteSpace(proxy.Body))
            {
                // Logged at debug level with the body cut to 200 characters.
                _log.LogDebug("[Agents] Cloud agent list unavailable ({Status}): {Body}",
                    proxy.StatusCode,
                    proxy.Body.Length > 200 ? proxy.Body[..200] : proxy.Body);
                return ([], false);
            }

            using var doc = System.Text.Json.JsonDocument.Parse(proxy.Body);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                return ([], false);

            var list = new List<object>();
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // Each element is copied into its own dictionary through GetRawText, so the values
                // stay usable after the parsed document is disposed; an element that is not an
                // object makes Deserialize throw, and the catch then discards the whole list.
                var dict = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>>(el.GetRawText());
                if (dict is not null)
                    list.Add(dict);
            }

            return (list, true);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[Agents] Failed to merge cloud agent registrations.");
            return ([], false);
        }
    }

    private readonly record struct CloudDeleteResult(CloudDeleteOutcome Outcome, int StatusCode, string? Error);

    /// <summary>
    /// Maps the cloud response to an outcome: no bearer or no base URL gives Skipped, success gives
    /// Deleted, 404 gives NotFound, and anything else, including an exception, gives Failed.
    /// </summary>
    private async Task<CloudDeleteResult> TryDeleteCloudAgentAsync(string agentId)
    {
        var bearer = ExtractBearer();
        if (string.IsNullOrWhiteSpace(bearer) || _cloudAuth.ResolveBaseUrl() is null)
            return new CloudDeleteResult(CloudDeleteOutcome.Skipped, 0, null);

        try
        {
            // The id is escaped as a single path segment, so "a b/c" becomes "a%20b%2Fc".
            var path = $"/api/agents/{Uri.EscapeDataString(agentId)}";
            var proxy = await _cloudAuth.ForwardAsync(HttpMethod.Delete, path, body: null, bearerToken: bearer);
            if (proxy.Ok)
            {
                _log.LogInformation("[Agents] Cloud registration removed for agent '{AgentId}'.", agentId);
                return new CloudDeleteResult(CloudDeleteOutcome.Deleted, proxy.StatusCode, null);
            }

            if (proxy.StatusCode == StatusCodes.Status404NotFound)
                return new CloudDeleteResult(CloudDeleteOutcome.NotFound, proxy.StatusCode, null);

            // Uses the cloud's JSON "error" string when there is one; a body that is not JSON
            // falls through to the generic message that includes the status code.
            string? cloudMessage = null;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(proxy.Body);
                if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == System.Text.Json.JsonValueKind.String)
                    cloudMessage = err.GetString();
            }
            catch
            {
                // ignore parse errors
            }

            _log.LogWarning(
                "[Agents] Cloud delete failed for agent '{AgentId}' ({Status}): {Body}",
                agentId,
                proxy.StatusCode,
                proxy.Body.Length > 200 ? proxy.Body[..200] : proxy.Body);
            return new CloudDeleteResult(
                CloudDeleteOutcome.Failed,
                proxy.StatusCode,
                cloudMessage ?? $"Dalsavik Cloud rejected Remove (HTTP {proxy.StatusCode}).");
        }
        catch (Exception ex)
        {
            // Network or proxy exceptions are reported as 502 with a hint pointing at the
            // Cloud:ControlPlaneUrl setting.
            _log.LogWarning(ex, "[Agents] Cloud delete threw for agent '{AgentId}'.", agentId);
            return new CloudDeleteResult(
                CloudDeleteOutcome.Failed,
                StatusCodes.Status502BadGateway,
                "Could not reach Dalsavik Cloud to free this agent slot. Check Cloud:ControlPlaneUrl.");
        }
    }

    /// <summary>
    /// Delete aborts only on Failed; Skipped and NotFound let the local removal continue.
    /// </summary>
    private enum CloudDeleteOutcome
    {
        Skipped,
        Deleted,
        NotFound,
        Failed,
    }

    /// <summary>
    /// Cloud entries are added first and local entries only fill ids the cloud does not have, so a
    /// cloud record always replaces a local one with the same id; entries without an id are
    /// dropped.
    /// </summary>
    private static List<object> MergeAgentDtos(IEnumerable<object> local, IEnumerable<object> cloud)
    {
        var byId = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var dto in cloud)
        {
            var id = ExtractAgentIdFromDto(dto);
            if (!string.IsNullOrWhiteSpace(id))
                byId[id] = dto;
        }

        foreach (var dto in local)
        {
            var id = ExtractAgentIdFromDto(dto);
            if (!string.IsNullOrWhiteSpace(id) && !byId.ContainsKey(id))
                byId[id] = dto;
        }

        // Cloud dictionaries sort by displayName, but local anonymous DTOs do not match the
        // dictionary test and sort by agent id, so a local agent "zeta" with display name "Alpha"
        // sorts under "zeta".
        return byId.Values
            .OrderBy(a => a is Dictionary<string, System.Text.Json.JsonElement> d
                && d.TryGetValue("displayName", out var dn) && dn.ValueKind == System.Text.Json.JsonValueKind.String
                    ? dn.GetString() ?? ""
                    : ExtractAgentIdFromDto(a) ?? "", StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    internal static string? ExtractAgentIdFromDto(object dto)
    {
        // The dictionary key lookup is case-sensitive, so a cloud record must use exactly
        // "agentId".
        if (dto is Dictionary<string, System.Text.Json.JsonElement> dict
            && dict.TryGetValue("agentId", out var idEl)
            && idEl.ValueKind == System.Text.Json.JsonValueKind.String)
            return idEl.GetString();

        // Reflection covers anonymous DTOs such as the one from MapToDto, which exposes "agentId",
        // and typed objects with "AgentId"; GetProperty matches case-sensitively.
        var id = dto.GetType().GetProperty("agentId") ?? dto.GetType().GetProperty("AgentId");
        return id?.GetValue(dto)?.ToString();
    }

    /// <summary>
    /// Request shape for one metric sample; WorkflowId is a string that is parsed to an integer
    /// only for the authentication check.
    /// </summary>
    public sealed class AgentMetricSampleDto
    {
        public string Name { get; set; } = "";
        public double Value { get; set; }
        public string? Unit { get; set; }
        public string? TagsJson { get; set; }
        public DateTime? TimestampUtc { get; set; }
        public string? AgentId { get; set; }
        public string? WorkflowId { get; set; }
        public string? RunId { get; set; }
    }

    /// <summary>
    /// Replaces every invalid file-name character with '_' and trims the result; if nothing is
    /// left, for example for "   ", it returns "agent".
    /// </summary>
    private static string SanitiseFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? "agent" : cleaned;
    }
}
