/*
 * Runs a hosted background loop that reports this agent's state to a control plane over HTTP POST
 * and carries out the commands returned in each reply. It sends an immediate Starting heartbeat
 * and then one every 30 seconds. Each heartbeat carries a status derived from the job store and
 * the pause gate, queued command results, activity events and up to 200 tailed log lines. Queued
 * telemetry is drained into each payload and put back if delivery fails, so the two concurrent
 * queues and the unsent log list are the state shared between sends. A successful reply may update
 * the cached license status and supplies commands that run in order. Pause or Resume triggers an
 * extra heartbeat, and Shutdown flushes pending telemetry before stopping the host.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Engine;
using Dalsavik.Runtime.Dashboard;
using Dalsavik.Runtime.Logging;
using Dalsavik.Runtime.Security;

namespace Dalsavik.Runtime;

/// <summary>
/// Sends a heartbeat to the monitoring control plane every 30 seconds.
/// Skipped when <c>ControlPlaneUrl</c> is not configured.
/// After each heartbeat, any returned commands are executed locally.
/// </summary>
public sealed class AgentHeartbeatService : BackgroundService
{
    /// <summary>
    /// Delay between periodic heartbeats. The first Starting heartbeat goes out without waiting, so
    /// the second follows about 30 seconds later.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Used to read heartbeat replies. Requests are serialized with the same HeartbeatJson.Options,
    /// so both directions share one JSON setup.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = HeartbeatJson.Options;

    private readonly AgentIdentity _identity;
    private readonly RuntimeManifest _manifest;
    private readonly RuntimeBundleManifest _bundle;
    private readonly IJobStore _jobStore;
    private readonly IHttpClientFactory _httpFactory;
    private readonly RuntimeDashboardService _dashboardService;
    private readonly LicenseStatus _licenseStatus;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly RuntimeEndpointInfo _endpoints;
    private readonly RuntimeAgentGate _gate;
    private readonly RuntimeLogTailReader _logTail;
    private readonly AgentLocalLogWriter _agentLocalLog;
    private readonly AgentHeartbeatConfig _heartbeatConfig;
    private readonly AgentSessionStore _agentSessions;
    private readonly RuntimeAgentAuthService _agentAuth;
    private readonly RuntimeDataPaths _dataPaths;
    private readonly IDeviceInstanceRegistry _devices;
    private readonly ILogger<AgentHeartbeatService> _log;

    /// <summary>
    /// Command results waiting for the next heartbeat. QueueResult fills it and DrainPendingResults
    /// empties it into a payload. RequeueTelemetry refills it when that payload was not delivered.
    /// </summary>
    private readonly ConcurrentQueue<AgentCommandResult> _pendingResults = new();
    /// <summary>
    /// Activity events waiting for the next heartbeat, handled like the results queue. Each command
    /// result also adds one event here, and QueueActivity adds the rest.
    /// </summary>
    private readonly ConcurrentQueue<AgentActivityEvent> _pendingActivity = new();
    /// <summary>
    /// Log lines from the last undelivered heartbeat. When set, the next SendAsync resends them
    /// instead of draining the log tail, and it clears the field before sending.
    /// </summary>
    private List<AgentLogLine>? _unsentLogLines;

    /// <summary>
    /// Limits the "not paired" 401 warning to one per run of rejections. It is set when the warning
    /// is written and cleared by any successful heartbeat, so a later run of 401s warns again.
    /// </summary>
    private volatile bool _loggedUnpairedHeartbeatHint;

    /// <summary>
    /// Shape of the control plane's reply, read in DispatchCommandsAsync. Every member is nullable.
    /// A reply without license data leaves the cached license status alone, and a reply without
    /// commands skips the command loop.
    /// </summary>
    private sealed class HeartbeatResponse
    {
        public List<HeartbeatCommand>? Commands { get; set; }

        /// <summary>False when the tenant's license has expired.</summary>
        public bool? LicenseValid { get; set; }

        /// <summary>Expiry date when a license is present.</summary>
        public DateTime? LicenseExpiresAt { get; set; }

        /// <summary>
        /// Passed on to LicenseStatus.Update together with the other license fields, but only when
        /// LicenseValid is present.
        /// </summary>
        public string? LicenseTier { get; set; }

        /// <summary>Renewal URL from the control plane.</summary>
        public string? RenewUrl { get; set; }
    }

    /// <summary>
    /// One queued instruction from the control plane. Id is echoed back in the command result and
    /// activity event. Type is matched after trimming. Payload depends on the command: a job id for
    /// cancel, a run id or JSON for approve, and JSON for arm.
    /// </summary>
    private sealed class HeartbeatCommand
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("type")] public string Type { get; set; } = string.Empty;
        [JsonPropertyName("payload")] public string? Payload { get; set; }
    }

    /// <summary>
    /// Stores its dependencies and does nothing else; no I/O happens until ExecuteAsync runs.
    /// </summary>
    public AgentHeartbeatService(
        AgentIdentity identity,
        RuntimeManifest manifest,
        RuntimeBundleManifest bundle,
        IJobStore jobStore,
        IHttpClientFactory httpFactory,
        RuntimeDashboardService dashboardService,
        LicenseStatus licenseStatus,
        IHostApplicationLifetime lifetime,
        RuntimeEndpointInfo endpoints,
        RuntimeAgentGate gate,
        RuntimeLogTailReader logTail,
        AgentLocalLogWriter agentLocalLog,
        AgentHeartbeatConfig heartbeatConfig,
        AgentSessionStore agentSessions,
        RuntimeAgentAuthService agentAuth,
        RuntimeDataPaths dataPaths,
        IDeviceInstanceRegistry devices,
        ILogger<AgentHeartbeatService> log)
    {
        _identity = identity;
        _manifest = manifest;
        _bundle = bundle;
        _jobStore = jobStore;
        _httpFactory = httpFactory;
        _dashboardService = dashboardService;
        _licenseStatus = licenseStatus;
        _lifetime = lifetime;
        _endpoints = endpoints;
        _gate = gate;
        _logTail = logTail;
        _agentLocalLog = agentLocalLog;
        _heartbeatConfig = heartbeatConfig;
        _agentSessions = agentSessions;
        _agentAuth = agentAuth;
        _dataPaths = dataPaths;
        _devices = devices;
        _log = log;
    }

    /// <summary>
    /// Host entry point. It returns at once when heartbeats are disabled. Otherwise it logs the
    /// credential setup, sends a Starting heartbeat, then loops until the stopping token fires.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Used only for the startup log message; each send reads ControlPlaneUrl again.
        var url = _heartbeatConfig.ControlPlaneUrl;
        if (!_heartbeatConfig.IsEnabled)
        {
            _log.LogInformation(
                "[AgentHeartbeat] ControlPlaneUrl is not configured. Heartbeats disabled. Re-export with cloud/on-prem monitoring or set Runtime:ControlPlaneUrl in appsettings.");
            _agentLocalLog.WriteLine("WARN", "Heartbeats disabled — controlPlaneUrl missing in manifest/config.");
            _agentLocalLog.WriteOperation("CONFIG", "monitoring=disabled reason=controlPlaneUrl missing");
            return;
        }

        var target = _heartbeatConfig.MonitoringTarget;
        // This session token is read only to report whether one exists. Every send asks the auth
        // service for the current token instead, so pairing after startup is picked up without a
        // restart.
        var sessionToken = ResolveHeartbeatBearerToken();
        var legacyToken = _heartbeatConfig.AgentToken;
        _agentLocalLog.WriteStartup(_heartbeatConfig, _identity, _manifest, _dataPaths);
        _log.LogInformation(
            "[AgentHeartbeat] Started — agent '{Name}' ({Id}) → {Url} ({Target}) every {Interval}s, sessionPresent={HasSession}, legacyTokenPresent={HasLegacy}",
            _identity.DisplayName, _identity.AgentId, url, target, Interval.TotalSeconds,
            !string.IsNullOrWhiteSpace(sessionToken),
            !string.IsNullOrWhiteSpace(legacyToken));

        // Cloud target with only an export agent token and no session: logs that the agent still
        // needs pairing, because that token is for event ingress.
        if (string.IsNullOrWhiteSpace(sessionToken)
            && !string.IsNullOrWhiteSpace(legacyToken)
            && string.Equals(target, "cloud", StringComparison.OrdinalIgnoreCase))
        {
            _log.LogInformation(
                "[AgentHeartbeat] Export AgentToken is for event ingress on this agent — cloud heartbeats require pairing at http://127.0.0.1:{Port}/pair after dashboard sign-in.",
                _endpoints.DashboardPort);
        }

        // With neither credential, no auth header is sent and the control plane is expected to
        // answer 401 until pairing.
        if (string.IsNullOrWhiteSpace(sessionToken) && string.IsNullOrWhiteSpace(legacyToken))
        {
            _log.LogWarning(
                "[AgentHeartbeat] No control-plane session — pair this agent at /pair or POST /api/agent/pair. Heartbeats will be rejected until paired.");
            _agentLocalLog.WriteLine("WARN",
                "No agent session — open /pair to sign in with your control-plane account.");
        }

        _log.LogInformation("[AgentHeartbeat] Local diagnostic log: {Path}", _agentLocalLog.PrimaryLogPath);

        // Send an immediate Starting heartbeat so the control plane sees us right away.
        await SendAsync(AgentStatus.Starting, activeJobId: null, activeJobStartedAt: null, stoppingToken)
            .ConfigureAwait(false);

        // If the token is cancelled during Task.Delay, the delay throws and the exception ends
        // ExecuteAsync. The loop condition covers cancellation that lands between iterations.
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(Interval, stoppingToken).ConfigureAwait(false);
            // Status is computed fresh on each tick, so a pause, job start or failure shows up in
            // the next heartbeat at the latest.
            var (status, activeJob) = await ResolveStatusAsync();
            await SendAsync(status, activeJob?.JobId, activeJob?.StartedAt, stoppingToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Picks one status in priority order: a running job gives Executing, then the pause gate gives
    /// Paused, then a recent failure gives Degraded, and otherwise Healthy. The running job is
    /// returned so SendAsync can report its id and start time.
    /// </summary>
    private async Task<(AgentStatus status, Job? activeJob)> ResolveStatusAsync()
    {
        try
        {
            // Check for a running job for this workflow.
            var running = await _jobStore.ListAsync(
                _manifest.WorkflowId,
                JobState.Running, 1);

            if (running.Count > 0)
                return (AgentStatus.Executing, running[0]);

            // Checked only after the running-job lookup, so a job still running while the gate is
            // paused reports Executing, not Paused.
            if (_gate.IsPaused)
                return (AgentStatus.Paused, null);

            // If there were recent failures, report Degraded.
            var recentFailed = await _jobStore.ListAsync(
                _manifest.WorkflowId,
                JobState.Failed, 5);

            // Only failures updated in the last five minutes count. Among the up to five failed
            // jobs returned, one updated 3 minutes ago gives Degraded; if the newest is 10 minutes
            // old, the status falls through to Healthy. UpdatedAt is compared against UTC time.
            var recentFailure = recentFailed.Any(j => j.UpdatedAt > DateTime.UtcNow.AddMinutes(-5));
            if (recentFailure)
                return (AgentStatus.Degraded, null);

            return (AgentStatus.Healthy, null);
        }
        catch (Exception ex)
        {
            // A job store error reports Degraded rather than Healthy, and it is logged only at
            // debug level to avoid a warning every 30 seconds.
            _log.LogDebug(ex, "[AgentHeartbeat] Failed to resolve agent status from job store.");
            return (AgentStatus.Degraded, null);
        }
    }

    /// <summary>
    /// Builds one heartbeat and posts it, retrying once with a refreshed bearer token on 401. On
    /// success it hands the reply to DispatchCommandsAsync. Whatever the outcome, telemetry taken
    /// for this payload is put back unless the delivered flag was set.
    /// </summary>
    private async Task SendAsync(
        AgentStatus status,
        string? activeJobId,
        DateTime? activeJobStartedAt,
        CancellationToken ct)
    {
        // An Executing status without a job id triggers a second lookup of a running job. If the
        // lookup finds none or fails, the heartbeat still goes out as Executing with no job id.
        if (status == AgentStatus.Executing && activeJobId is null)
        {
            try
            {
                var runningBackup = await _jobStore.ListAsync(
                    _manifest.WorkflowId,
                    JobState.Running,
                    1);

                if (runningBackup.Count > 0)
                {
                    activeJobId = runningBackup[0].JobId;
                    activeJobStartedAt = runningBackup[0].StartedAt;
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[AgentHeartbeat] Failed to query active job for workflow {WorkflowId}.",
                    _manifest.WorkflowId);
            }
        }

        var port = _endpoints.DashboardPort;
        // A port of zero or less means no dashboard is listening, so both URLs are sent as null.
        var dashboardUrl = port > 0 ? RuntimeNetworkHelper.BuildDashboardUrl(port) : null;
        var dashboardUrlLocal = port > 0 ? RuntimeNetworkHelper.BuildLocalDashboardUrl(port) : null;

        // Bundle name, bundle id and per-workflow statuses are filled only for multi-workflow
        // bundles. Single-workflow agents send null for them, and ResolveWorkflowStatusesAsync is
        // not called.
        var payload = new RuntimeAgentHeartbeat
        {
            AgentId = _identity.AgentId,
            DisplayName = _identity.DisplayName,
            WorkflowId = _manifest.WorkflowId,
            WorkflowName = _manifest.WorkflowName,
            WorkflowVersion = _manifest.WorkflowVersion,
            Status = status,
            ActiveJobId = activeJobId,
            ActiveJobStartedAt = activeJobStartedAt,
            DashboardUrl = dashboardUrl,
            DashboardUrlLocal = dashboardUrlLocal,
            BundleName = _bundle.IsMultiWorkflow ? _bundle.BundleName : null,
            BundleId = _bundle.IsMultiWorkflow ? _bundle.BundleId : null,
            WorkflowStatuses = _bundle.IsMultiWorkflow
                ? await ResolveWorkflowStatusesAsync()
                : null,
            PackageId = _bundle.PackageId,
            BindingMode = _bundle.BindingMode,
            DeviceHealth = DeviceHealthRollup.NullIfEmpty(DeviceHealthRollup.FromRegistry(_devices)),
        };

        // Pending results and activity are dequeued here, once per heartbeat, and are queued again
        // if the heartbeat is not delivered. The 401 retry below reuses this payload.
        payload.CommandResults = DrainPendingResults();
        payload.ActivityEvents = DrainPendingActivity();
        // At most 200 new log lines are taken per heartbeat. Any remainder is left for later
        // heartbeats; lines of an undelivered heartbeat are sent again first.
        payload.LogLines = _unsentLogLines ?? _logTail.DrainNewLines(200).ToList();
        // Cleared before sending, so a resend that succeeds does not resend the same lines again.
        // RequeueTelemetry restores the field only when this heartbeat is not delivered.
        _unsentLogLines = null;
        // Set only on the two success paths. The finally block relies on it, so any early return
        // or exception before it is set puts the telemetry back.
        var delivered = false;

        try
        {
            var controlPlaneUrl = _heartbeatConfig.ControlPlaneUrl!;
            // Fetched per send, so a token refreshed by another caller or a new pairing takes
            // effect on the next heartbeat.
            var bearerToken = await _agentAuth.GetHeartbeatAccessTokenAsync(ct);
            var agentToken = _heartbeatConfig.AgentToken;
            var target = _heartbeatConfig.MonitoringTarget;
            var client = _httpFactory.CreateClient("AgentHeartbeat");
            // Trimming avoids a doubled slash: a base of "X/" and a base of "X" both become
            // "X/api/agents/heartbeat".
            var url = controlPlaneUrl.TrimEnd('/') + "/api/agents/heartbeat";

            _agentLocalLog.WriteOperation("HEARTBEAT",
                $"POST {url} · agent={_identity.DisplayName} ({_identity.AgentId}) · target={target} · " +
                $"status={status} · sessionPresent={!string.IsNullOrWhiteSpace(bearerToken)} · " +
                $"legacyTokenPresent={!string.IsNullOrWhiteSpace(agentToken)} · " +
                $"dashboard={dashboardUrl ?? "none"} · logLines={payload.LogLines?.Count ?? 0}");

            var sw = Stopwatch.StartNew();
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(payload, options: HeartbeatJson.Options)
            };

            // A bearer session token wins. The X-Agent-Token header is used only when there is no
            // bearer token, and with neither the request goes out without credentials.
            if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            }
            else if (!string.IsNullOrWhiteSpace(agentToken))
            {
                req.Headers.Add("X-Agent-Token", agentToken);
            }

            using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
            sw.Stop();

            if (!resp.IsSuccessStatusCode)
            {
                // On 401 the auth service gets one chance to refresh. Only a non-empty refreshed
                // token leads to a single retry with the same payload, so the drained results,
                // events and log lines are not lost or duplicated.
                if (resp.StatusCode == HttpStatusCode.Unauthorized
                    && await _agentAuth.TryRefreshAsync(ct))
                {
                    bearerToken = await _agentAuth.GetHeartbeatAccessTokenAsync(ct);
                    if (!string.IsNullOrWhiteSpace(bearerToken))
                    {
                        using var retryReq = new HttpRequestMessage(HttpMethod.Post, url)
                        {
                            Content = JsonContent.Create(payload, options: HeartbeatJson.Options)
                        };
                        retryReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                        using var retryResp = await client.SendAsync(retryReq, ct).ConfigureAwait(false);
                        // The return still runs the finally block, but delivered is already true,
                        // so nothing is queued again.
                        if (retryResp.IsSuccessStatusCode)
                        {
                            delivered = true;
                            await DispatchCommandsAsync(retryResp, status, ct).ConfigureAwait(false);
                            return;
                        }
                    }
                }

                // When the retry also fails, the logged status and body still come from the first
                // response, not the retry. The body is cut to 500 characters for the logs.
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var truncated = body.Length > 500 ? body[..500] : body;

                // The "not paired" branch applies only while there is still no bearer token. After
                // a successful refresh whose retry failed, bearerToken is non-empty, so that case
                // falls through to the generic warning.
                if (resp.StatusCode == HttpStatusCode.Unauthorized
                    && string.IsNullOrWhiteSpace(bearerToken))
                {
                    var pairUrl = $"http://127.0.0.1:{_endpoints.DashboardPort}/pair";
                    // The first 401 in a run writes a warning and the local HTTP record. Later
                    // ones log only at debug level until a success resets the flag.
                    if (!_loggedUnpairedHeartbeatHint)
                    {
                        _loggedUnpairedHeartbeatHint = true;
                        _log.LogWarning(
                            "[AgentHeartbeat] Heartbeat rejected (401) — agent is not paired. Sign in at http://127.0.0.1:{Port}/login then open {PairUrl}. Further 401s are expected until pairing completes.",
                            _endpoints.DashboardPort, pairUrl);
                        _agentLocalLog.WriteLine("WARN",
                            $"Heartbeat 401 until paired — sign in at /login then pair at /pair (dashboard port {_endpoints.DashboardPort}).");
                        _agentLocalLog.WriteHttp("POST", url, (int)resp.StatusCode, $"elapsedMs={sw.ElapsedMilliseconds} body={truncated}");
                        return;
                    }

                    _log.LogDebug("[AgentHeartbeat] Heartbeat still unpaired (401) to {Url}.", url);
                    return;
                }

                // A 403 is treated as a license or agent-limit refusal and logged on every
                // occurrence. The telemetry is still queued again by the finally block.
                if (resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    _log.LogWarning("[AgentHeartbeat] Heartbeat rejected (403) — license or agent limit. {Body}", truncated);
                    _agentLocalLog.WriteLine("WARN", $"Heartbeat 403 (license/limit): {truncated}");
                    _agentLocalLog.WriteHttp("POST", url, (int)resp.StatusCode, $"elapsedMs={sw.ElapsedMilliseconds} body={truncated}");
                    return;
                }

                _log.LogWarning(
                    "[AgentHeartbeat] Control plane returned {Code} for heartbeat to {Url}. Body: {Body}",
                    (int)resp.StatusCode, url, truncated);
                _agentLocalLog.WriteHttp("POST", url, (int)resp.StatusCode, $"elapsedMs={sw.ElapsedMilliseconds} body={truncated}");
                return;
            }

            // A success ends any run of unpaired 401s, so a later loss of pairing warns again.
            _loggedUnpairedHeartbeatHint = false;
            delivered = true;
            _agentLocalLog.WriteHttp("POST", url, (int)resp.StatusCode,
                $"elapsedMs={sw.ElapsedMilliseconds} status={status} workflow={_manifest.WorkflowName}");
            // Runs after delivered is set. If dispatching throws, the catch blocks below log it,
            // but the already delivered telemetry is not queued again.
            await DispatchCommandsAsync(resp, status, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException oce) when (ct.IsCancellationRequested)
        {
            // Cancellation during shutdown is expected and logged only at debug level. The finally
            // block still puts the payload's telemetry back.
            _log.LogDebug(oce, "[AgentHeartbeat] Heartbeat cancelled during shutdown.");
        }
        catch (HttpRequestException hex)
        {
            _log.LogWarning(hex, "[AgentHeartbeat] Network error reaching control plane at {Url}.",
                _heartbeatConfig.ControlPlaneUrl);
            _agentLocalLog.WriteException("HEARTBEAT", hex, $"url={_heartbeatConfig.ControlPlaneUrl}/api/agents/heartbeat target={_heartbeatConfig.MonitoringTarget}");
        }
        catch (TaskCanceledException tce) when (!ct.IsCancellationRequested)
        {
            // TaskCanceledException derives from OperationCanceledException. The first catch takes
            // it only when the stopping token was cancelled, so this branch gets the other cases,
            // such as an HttpClient timeout.
            _log.LogWarning(tce, "[AgentHeartbeat] Request timed out reaching {Url}.", _heartbeatConfig.ControlPlaneUrl);
            _agentLocalLog.WriteException("HEARTBEAT_TIMEOUT", tce, $"url={_heartbeatConfig.ControlPlaneUrl}/api/agents/heartbeat timeout=20s");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[AgentHeartbeat] Failed to reach control plane at {Url}.",
                _heartbeatConfig.ControlPlaneUrl);
            _agentLocalLog.WriteException("HEARTBEAT", ex, $"url={_heartbeatConfig.ControlPlaneUrl}/api/agents/heartbeat");
        }
        finally
        {
            // Every undelivered outcome ends here: a non-success status, a network error, a
            // timeout, cancellation, or an exception before the send.
            if (!delivered)
                RequeueTelemetry(payload);
        }
    }

    /// <summary>
    /// Puts back the telemetry of an undelivered payload. Results and events are enqueued again
    /// behind anything queued since the drain, so their order can shift. Non-empty log lines are
    /// kept aside so the next heartbeat sends them before any new tail lines.
    /// </summary>
    private void RequeueTelemetry(RuntimeAgentHeartbeat payload)
    {
        if (payload.CommandResults is not null)
            foreach (var r in payload.CommandResults)
                _pendingResults.Enqueue(r);
        if (payload.ActivityEvents is not null)
            foreach (var e in payload.ActivityEvents)
                _pendingActivity.Enqueue(e);
        if (payload.LogLines is { Count: > 0 })
            _unsentLogLines = payload.LogLines;
    }

    /// <summary>
    /// Builds one entry per bundle workflow, querying the job store once per workflow in turn. An
    /// entry is either Executing, with its running job id, or Healthy. A failed query also leaves
    /// it Healthy, and per-workflow Paused or Degraded is never set here.
    /// </summary>
    private async Task<List<WorkflowStatusEntry>> ResolveWorkflowStatusesAsync()
    {
        var statuses = new List<WorkflowStatusEntry>(_bundle.Workflows.Count);
        foreach (var workflow in _bundle.Workflows)
        {
            var entry = new WorkflowStatusEntry
            {
                WorkflowId = workflow.WorkflowId,
                WorkflowName = workflow.WorkflowName,
                WorkflowVersion = workflow.WorkflowVersion,
                Status = AgentStatus.Healthy
            };

            try
            {
                var running = await _jobStore.ListAsync(
                    workflow.WorkflowId,
                    JobState.Running,
                    1);

                if (running.Count > 0)
                {
                    entry.Status = AgentStatus.Executing;
                    entry.ActiveJobId = running[0].JobId;
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[AgentHeartbeat] Failed to query active job for workflow {WorkflowId}.",
                    workflow.WorkflowId);
            }

            statuses.Add(entry);
        }

        return statuses;
    }

    /// <summary>
    /// Takes everything currently queued. It returns null instead of an empty list, which lets
    /// FlushTelemetryAsync tell that there is nothing to send.
    /// </summary>
    private List<AgentCommandResult>? DrainPendingResults()
    {
        var list = new List<AgentCommandResult>();
        while (_pendingResults.TryDequeue(out var r))
            list.Add(r);
        return list.Count > 0 ? list : null;
    }

    private List<AgentActivityEvent>? DrainPendingActivity()
    {
        var list = new List<AgentActivityEvent>();
        while (_pendingActivity.TryDequeue(out var e))
            list.Add(e);
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Records a command outcome twice: as a result tied to the command id, and as an activity
    /// event whose type and severity follow the success flag.
    /// </summary>
    private void QueueResult(long commandId, bool success, string message)
    {
        _pendingResults.Enqueue(new AgentCommandResult
        {
            CommandId = commandId,
            Success = success,
            Message = message
        });

        _pendingActivity.Enqueue(new AgentActivityEvent
        {
            EventType = success ? "CommandCompleted" : "CommandFailed",
            Message = message,
            Severity = success ? "success" : "error",
            Timestamp = DateTime.UtcNow,
            CommandId = commandId
        });
    }

    /// <summary>
    /// Adds a free-form activity event with the current UTC time; the job id is set only for
    /// run-related events.
    /// </summary>
    private void QueueActivity(string eventType, string message, string severity, string? jobId = null)
    {
        _pendingActivity.Enqueue(new AgentActivityEvent
        {
            EventType = eventType,
            Message = message,
            Severity = severity,
            Timestamp = DateTime.UtcNow,
            JobId = jobId
        });
    }

    /// <summary>
    /// Reads a delivered reply, caches any license data, then runs its commands in order and queues
    /// their outcomes for the next heartbeat. Depending on which commands succeeded, it ends with
    /// an extra heartbeat or a shutdown.
    /// </summary>
    private async Task DispatchCommandsAsync(
        System.Net.Http.HttpResponseMessage resp,
        AgentStatus reportedStatus,
        CancellationToken ct)
    {
        HeartbeatResponse? body;
        string json;
        try
        {
            json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // An empty body means no commands and no license update. A body that fails to parse is
            // logged at debug level and ignored the same way.
            if (string.IsNullOrWhiteSpace(json)) return;

            body = JsonSerializer.Deserialize<HeartbeatResponse>(json, _jsonOpts);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[AgentHeartbeat] Could not parse heartbeat response body.");
            return;
        }

        // Reached when the body was the JSON literal null.
        if (body == null) return;

        // Cache license status.
        if (body.LicenseValid.HasValue)
        {
            // License data is cached only when the reply states validity. The expiry, tier and
            // renew URL are stored even if they are null.
            _licenseStatus.Update(
                body.LicenseValid.Value,
                body.LicenseExpiresAt,
                body.LicenseTier,
                body.RenewUrl);

            if (!body.LicenseValid.Value)
                _log.LogWarning("[AgentHeartbeat] License has expired. Renew at {Url}", body.RenewUrl);
            else if (_licenseStatus.IsExpiringSoon)
                _log.LogInformation("[AgentHeartbeat] License expires in {Days} days.", _licenseStatus.DaysRemaining);
        }

        // A missing or empty command list ends processing after the license update.
        if (body.Commands is not { Count: > 0 }) return;

        _log.LogInformation("[AgentHeartbeat] Received {Count} command(s) from control plane.", body.Commands.Count);
        _agentLocalLog.WriteOperation("COMMANDS", $"received={body.Commands.Count} from control plane");

        bool shutdownRequested = false;
        bool statusChanged = false;

        foreach (var cmd in body.Commands)
        {
            // A command with an empty type is skipped without queuing a result, so the control
            // plane gets no outcome for it.
            if (string.IsNullOrWhiteSpace(cmd.Type))
            {
                _log.LogWarning("[AgentHeartbeat] Command #{Id} has empty type — skipped.", cmd.Id);
                _agentLocalLog.WriteLine("WARN", $"COMMAND skipped id={cmd.Id} reason=empty type");
                continue;
            }

            // Starting + Shutdown: runtime hasn't finished `builder.Build().Run()` yet — StopApplication
            // is a no-op until the host is running. Leave the command queued; it executes on the next
            // heartbeat after Starting completes.
            if (reportedStatus == AgentStatus.Starting
                && cmd.Type.Trim().Equals("Shutdown", StringComparison.OrdinalIgnoreCase))
            {
                _log.LogInformation(
                    "[AgentHeartbeat] Deferring Shutdown command #{Id} until agent leaves Starting state.",
                    cmd.Id);
                _agentLocalLog.WriteLine("INFO", $"COMMAND deferred id={cmd.Id} type=Shutdown reason=agent Starting");
                continue;
            }

            _agentLocalLog.WriteOperation("COMMAND", $"execute id={cmd.Id} type={cmd.Type} payload={cmd.Payload ?? "(none)"}");
            // Commands run one at a time in reply order, so a Pause listed before a Run takes
            // effect first.
            var (success, message) = await ExecuteCommandAsync(cmd, ct).ConfigureAwait(false);
            QueueResult(cmd.Id, success, message);
            _log.LogInformation("[AgentHeartbeat] Command #{Id} ({Type}): {Message}", cmd.Id, cmd.Type, message);
            _agentLocalLog.WriteOperation("COMMAND_RESULT", $"id={cmd.Id} type={cmd.Type} success={success} message={message}");

            // This check is an exact, case-sensitive match on the trimmed type, while the Shutdown
            // check below ignores case.
            if (success && cmd.Type.Trim() is "Pause" or "Resume")
            {
                statusChanged = true;
            }

            if (cmd.Type.Trim().Equals("Shutdown", StringComparison.OrdinalIgnoreCase) && success)
            {
                shutdownRequested = true;
            }
        }

        // After a successful Pause or Resume, an extra heartbeat goes out at once, carrying the
        // new status and the results just queued. It calls SendAsync from inside SendAsync, and
        // that inner send can dispatch further commands. The extra heartbeat is skipped when a
        // shutdown follows, since the flush sends those results instead.
        if (statusChanged && !shutdownRequested)
        {
            var (status, active) = await ResolveStatusAsync().ConfigureAwait(false);
            await SendAsync(status, active?.JobId, active?.StartedAt, ct).ConfigureAwait(false);
        }

        if (shutdownRequested)
        {
            // Pending results and events, including this Shutdown's own result, are flushed before
            // StopApplication, because the loop will not send another heartbeat.
            await FlushTelemetryAsync(ct).ConfigureAwait(false);
            _log.LogInformation("[AgentHeartbeat] Shutdown requested — stopping runtime.");
            _lifetime.StopApplication();
        }
    }

    /// <summary>
    /// Sends one last heartbeat with status Stopped that carries only queued results and activity
    /// events, with no log lines or dashboard data. It does nothing if both queues are empty.
    /// Failures are logged at debug level and the drained items are not queued again.
    /// </summary>
    private async Task FlushTelemetryAsync(CancellationToken ct)
    {
        var results = DrainPendingResults();
        var activity = DrainPendingActivity();
        if (results is null && activity is null)
            return;

        var payload = new RuntimeAgentHeartbeat
        {
            AgentId = _identity.AgentId,
            DisplayName = _identity.DisplayName,
            WorkflowId = _manifest.WorkflowId,
            WorkflowName = _manifest.WorkflowName,
            WorkflowVersion = _manifest.WorkflowVersion,
            Status = AgentStatus.Stopped,
            CommandResults = results,
            ActivityEvents = activity,
            PackageId = _bundle.PackageId,
            BindingMode = _bundle.BindingMode
        };

        try
        {
            var controlPlaneUrl = _heartbeatConfig.ControlPlaneUrl!;
            var bearerToken = await _agentAuth.GetHeartbeatAccessTokenAsync(ct);
            var agentToken = _heartbeatConfig.AgentToken;
            var client = _httpFactory.CreateClient("AgentHeartbeat");
            var url = controlPlaneUrl.TrimEnd('/') + "/api/agents/heartbeat";
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(payload, options: HeartbeatJson.Options)
            };
            if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            }
            else if (!string.IsNullOrWhiteSpace(agentToken))
            {
                req.Headers.Add("X-Agent-Token", agentToken);
            }

            // The reply is not read, so commands or license data in it are not processed.
            await client.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[AgentHeartbeat] Could not flush telemetry before shutdown.");
        }
    }

    /// <summary>
    /// Runs one command and reports the outcome as a success flag and a message. Any exception
    /// becomes a failure whose message is the exception's message, so one bad command does not stop
    /// the rest of the batch.
    /// </summary>
    private async Task<(bool Success, string Message)> ExecuteCommandAsync(
        HeartbeatCommand cmd, CancellationToken ct)
    {
        var type = cmd.Type.Trim();
        try
        {
            // Matching is case-insensitive: "Run", "RUN" and " run " all reach the run case.
            switch (type.ToLowerInvariant())
            {
                case "run":
                {
                    var jobId = await _dashboardService.TriggerManualRunAsync(dryRun: false, ct: ct);
                    QueueActivity("RunStarted", $"Manual run started (job {jobId}).", "info", jobId);
                    return (true, $"Run started — job {jobId}.");
                }

                case "dryrun":
                {
                    var jobId = await _dashboardService.TriggerManualRunAsync(dryRun: true, ct: ct);
                    QueueActivity("DryRunStarted", $"Dry run started (job {jobId}).", "info", jobId);
                    return (true, $"Dry run started — job {jobId}.");
                }

                case "cancel":
                {
                    if (string.IsNullOrWhiteSpace(cmd.Payload))
                        return (false, "Cancel command missing jobId payload.");

                    // The dashboard service signals failure with a non-empty error string; null or
                    // empty means the cancel went through.
                    var err = await _dashboardService.CancelRunAsync(cmd.Payload);
                    if (!string.IsNullOrEmpty(err)) return (false, err);

                    QueueActivity("RunCancelled", $"Run {cmd.Payload} cancelled.", "warning", cmd.Payload);
                    return (true, $"Run {cmd.Payload} cancelled.");
                }

                case "approve":
                {
                    if (string.IsNullOrWhiteSpace(cmd.Payload))
                        return (false, "Approve command missing runId payload.");

                    // The payload can be a plain run id or JSON. Without an operatorId it is
                    // approved as "remote-monitor".
                    if (!TryParseOperatorPayload(cmd.Payload, out var runId, out var operatorId, out _))
                        return (false, "Approve command missing runId payload.");

                    var err = await _dashboardService.ApproveRunAsync(runId, operatorId, "Approved via remote monitoring.");
                    if (!string.IsNullOrEmpty(err)) return (false, err);
                    return (true, $"Run {runId} approved.");
                }

                case "arm":
                {
                    if (string.IsNullOrWhiteSpace(cmd.Payload))
                        return (false, "Arm command missing payload.");

                    // Arm needs a JSON payload with confirmation text. A plain run id parses, but
                    // it leaves the confirmation null and is rejected.
                    if (!TryParseOperatorPayload(cmd.Payload, out var runId, out var operatorId, out var confirmation)
                        || string.IsNullOrWhiteSpace(confirmation))
                    {
                        return (false,
                            "Arm via remote monitoring requires JSON payload: {\"runId\":\"...\",\"operatorId\":\"...\",\"confirmationText\":\"...\"}");
                    }

                    var err = await _dashboardService.ArmRunAsync(runId, operatorId, confirmation);
                    if (!string.IsNullOrEmpty(err)) return (false, err);
                    return (true, $"Run {runId} armed.");
                }

                // Only records the request. DispatchCommandsAsync sees the successful result,
                // flushes telemetry and stops the host.
                case "shutdown":
                    _log.LogInformation("[AgentHeartbeat] Shutdown command accepted — runtime will stop after this heartbeat.");
                    QueueActivity("Shutdown", "Runtime shutting down by control-plane request.", "warning");
                    return (true, "Runtime shutting down.");

                case "pause":
                    _gate.Pause();
                    QueueActivity("Paused", "Agent paused — service stays up, no new runs until resumed.", "warning");
                    return (true, "Agent paused.");

                case "resume":
                    _gate.Resume();
                    QueueActivity("Resumed", "Agent resumed — triggers and schedules are active again.", "success");
                    return (true, "Agent resumed.");

                default:
                    _log.LogWarning("[AgentHeartbeat] Unknown command type '{Type}'.", type);
                    return (false, $"Unknown command type '{type}'.");
            }
        }
        catch (Exception ex)
        {
            // Failure is logged here with the command id, and ex.Message becomes the result text
            // sent to the control plane.
            _log.LogError(ex, "[AgentHeartbeat] Failed to execute command #{Id} ({Type}).", cmd.Id, type);
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Reads a run id, an operator id and optional confirmation text from either a JSON object or a
    /// plain string. It returns true only when a non-blank run id was found. For example,
    /// {"runId":"r1","operatorId":" ops "} gives r1 and "ops", "r1" alone gives r1 and
    /// "remote-monitor", and "{bad" gives false.
    /// </summary>
    private static bool TryParseOperatorPayload(
        string payload,
        out string runId,
        out string operatorId,
        out string? confirmationText)
    {
        runId = string.Empty;
        operatorId = "remote-monitor";
        confirmationText = null;
        var trimmed = payload.Trim();

        if (trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                var root = doc.RootElement;
                // A runId that is present but not a string makes GetString throw
                // InvalidOperationException. That is not a JsonException, so it reaches
                // ExecuteCommandAsync's catch and the command is reported as failed.
                runId = root.TryGetProperty("runId", out var runIdEl) ? runIdEl.GetString() ?? "" : "";
                if (root.TryGetProperty("operatorId", out var opEl))
                {
                    var op = opEl.GetString();
                    if (!string.IsNullOrWhiteSpace(op))
                        operatorId = op.Trim();
                }

                if (root.TryGetProperty("confirmationText", out var confEl))
                    confirmationText = confEl.GetString();

                return !string.IsNullOrWhiteSpace(runId);
            }
            catch (JsonException)
            {
                return false;
            }
        }

        // Any payload not starting with "{" is taken whole, after trimming, as the run id. The
        // operator stays "remote-monitor" and there is no confirmation text.
        runId = trimmed;
        return !string.IsNullOrWhiteSpace(runId);
    }

    /// <summary>
    /// Returns the stored session token; ExecuteAsync uses it only to log whether a session exists
    /// at startup.
    /// </summary>
    private string? ResolveHeartbeatBearerToken()
    {
        return _agentSessions.Token;
    }
}
