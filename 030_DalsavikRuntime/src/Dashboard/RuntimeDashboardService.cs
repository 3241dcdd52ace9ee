/*
 * Serves a runtime dashboard for one imported workflow bundle: read views for the bundle,
 * variables, schedule, job history, step results and logs, plus run controls to trigger, cancel,
 * approve and arm runs. Reads go to the job, schedule and variable stores and are copied into flat
 * view types. JSON stored on job rows is parsed with shared case-insensitive options. Run controls
 * first check the pause gate or the stored job and context states, then start the engine work on a
 * background task and return at once. Approve and arm rebuild the workflow definition the same way
 * a manual run does before the engine resumes and continues it.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Security;
using Dalsavik.Runtime.Logging;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Runtime.Dashboard;

/// <summary>
/// Dashboard service over the imported workflow bundle: overview, schedule, variables,
/// job history, step results, logs and run controls (manual run, cancel, approve, arm).
/// </summary>
public sealed class RuntimeDashboardService
{
    /// <summary>
    /// Shared by every parse and serialize call here. Case-insensitive matching lets both camelCase
    /// and PascalCase keys bind, and the camelCase policy shapes the step output JSON that is
    /// re-serialized for display.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// The default workflow. ResolveWorkflow falls back to it when no id is given or the id is not
    /// in the bundle. Its ExecutionPolicyJson also supplies the policy for every manual run,
    /// whichever workflow is selected.
    /// </summary>
    private readonly RuntimeManifest             _manifest;
    /// <summary>
    /// Holds every workflow in the bundle. ResolveWorkflow searches it by id, and GetBundleOverview
    /// reports all of its entries.
    /// </summary>
    private readonly RuntimeBundleManifest       _bundle;
    private readonly IJobStore                   _jobs;
    private readonly IWorkflowScheduleStore      _schedules;
    private readonly IExecutionEngine            _engine;
    private readonly INodeRegistry               _registry;
    private readonly IWorkflowSecretService      _secrets;
    private readonly IVariableStore             _variables;
    /// <summary>
    /// Resolved once in the constructor from configuration and data paths. GetRecentLogLines looks
    /// for today's file under this directory on each call.
    /// </summary>
    private readonly string                      _logDir;
    /// <summary>
    /// Only TriggerManualRunAsync reads IsPaused; cancel, approve and arm do not consult the gate.
    /// </summary>
    private readonly RuntimeAgentGate _gate;
    private readonly RuntimeDashboardConfigService _dashboardConfig;
    private readonly RuntimeVariableCatalogBuilder _variableCatalog;
    private readonly ILogger<RuntimeDashboardService> _log;

    public RuntimeDashboardService(
        RuntimeManifest manifest,
        RuntimeBundleManifest bundle,
        IJobStore jobs,
        IWorkflowScheduleStore schedules,
        IExecutionEngine engine,
        INodeRegistry registry,
        IWorkflowSecretService secrets,
        IVariableStore variables,
        IConfiguration config,
        RuntimeDataPaths dataPaths,
        RuntimeAgentGate gate,
        RuntimeDashboardConfigService dashboardConfig,
        RuntimeVariableCatalogBuilder variableCatalog,
        ILogger<RuntimeDashboardService> log)
    {
        _manifest   = manifest;
        _bundle     = bundle;
        _jobs       = jobs;
        _schedules  = schedules;
        _engine     = engine;
        _registry   = registry;
        _secrets    = secrets;
        _variables  = variables;
        // The log directory is worked out here rather than per request, so all log reads use the
        // same directory for the lifetime of this service.
        _logDir     = RuntimeLogPaths.ResolveDirectory(config, dataPaths);
        _gate       = gate;
        _dashboardConfig = dashboardConfig;
        _variableCatalog = variableCatalog;
        _log        = log;
    }

    // ── Workflow overview ─────────────────────────────────────────────────────

    /// <summary>Returns the bundle-level overview.</summary>
    public BundleOverview GetBundleOverview() => new()
    {
        BundleId       = _bundle.BundleId,
        BundleName     = _bundle.BundleName,
        IsMultiWorkflow = _bundle.IsMultiWorkflow,
        ExportedAt     = _bundle.ExportedAt,
        SchemaVersion  = _bundle.SchemaVersion,
        WorkflowCount  = _bundle.Workflows.Count,
        Workflows      = _bundle.Workflows.Select(wf => new WorkflowInfo
        {
            WorkflowId   = wf.WorkflowId,
            WorkflowName = wf.WorkflowName,
            ExportedAt   = wf.ExportedAt,
            ExportedBy   = wf.ExportedBy,
            HasSchedule  = !string.IsNullOrWhiteSpace(wf.ScheduleJson),
            HasTrigger   = !string.IsNullOrWhiteSpace(wf.TriggerConfigJson),
            TriggerType  = wf.TriggerTypeId,
            SchemaVersion = wf.SchemaVersion
        }).ToList()
    };

    /// <summary>
    /// Always describes the default manifest, not a workflow picked by id. HasSchedule and
    /// HasTrigger are true when the stored JSON strings are non-blank; the JSON itself is not
    /// parsed.
    /// </summary>
    public WorkflowInfo GetWorkflowInfo() => new()
    {
        WorkflowId      = _manifest.WorkflowId,
        WorkflowName    = _manifest.WorkflowName,
        ExportedAt      = _manifest.ExportedAt,
        ExportedBy      = _manifest.ExportedBy,
        HasSchedule     = !string.IsNullOrWhiteSpace(_manifest.ScheduleJson),
        HasTrigger      = !string.IsNullOrWhiteSpace(_manifest.TriggerConfigJson),
        TriggerType     = _manifest.TriggerTypeId,
        SchemaVersion   = _manifest.SchemaVersion
    };

    /// <summary>
    /// Returns the workflow's own variables together with the global ones
    /// (WorkflowId = 0), ordered by workflow id and key.
    /// </summary>
    public async Task<IReadOnlyList<WorkflowVariable>> GetVariablesAsync(CancellationToken ct = default)
    {
        // Two separate store queries, one for the workflow's own scope and one for the global
        // scope.
        var workflowVars = await _variables.ListAsync(_manifest.WorkflowId, ct);
        var globalVars   = await _variables.ListAsync(GlobalVariableScope.WorkflowId, ct);

        // Sorting by WorkflowId puts global entries (id 0) ahead of those of a workflow such as id
        // 7. Keys are compared ordinally, so "Zeta" sorts before "alpha" because uppercase letters
        // have lower code points.
        return workflowVars
            .Concat(globalVars)
            .OrderBy(v => v.WorkflowId)
            .ThenBy(v => v.Key, StringComparer.Ordinal)
            .ToList();
    }

    public async Task<VariablesViewModel> GetVariablesViewModelAsync(string selectedNode, CancellationToken ct = default)
    {
        // Groups are built from the combined workflow and global list. FindUnmapped is given those
        // same groups, so it has to run after BuildGroups.
        var variables = await GetVariablesAsync(ct);
        var groups = _variableCatalog.BuildGroups(variables);
        var unmapped = _variableCatalog.FindUnmapped(variables, groups);
        return new VariablesViewModel
        {
            Workflow = GetWorkflowInfo(),
            Variables = variables,
            NodeGroups = groups,
            Unmapped = unmapped,
            SelectedNode = selectedNode,
        };
    }

    // ── Schedule ──────────────────────────────────────────────────────────────

    public async Task<ScheduleInfo?> GetScheduleInfoAsync()
    {
        // Returns null when the workflow has no schedule row. Enum fields are turned into their
        // names for display, and a missing LastRunResult stays null.
        var s = await _schedules.GetByWorkflowIdAsync(_manifest.WorkflowId);
        if (s == null) return null;

        return new ScheduleInfo
        {
            WorkflowId        = s.WorkflowId,
            IsEnabled         = s.IsEnabled,
            ScheduleType      = s.ScheduleType.ToString(),
            StartDateTimeUtc  = s.StartDateTimeUtc,
            TimeZone          = s.TimeZone,
            CronExpression    = s.CronExpression,
            LastRunAt         = s.LastRunAt,
            NextRunAt         = s.NextRunAt,
            MissedRunPolicy   = s.MissedRunPolicy.ToString(),
            LastRunResult     = s.LastRunResult?.ToString()
        };
    }

    // ── Job history ───────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<JobSummary>> GetRecentJobsAsync(int limit = 30)
    {
        // The limit is applied by the store. The result is re-sorted newest first by CreatedAt
        // here, so callers do not depend on the store's ordering. Each RunId is read out of that
        // job's stored context JSON.
        var jobs = await _jobs.ListAsync(workflowId: _manifest.WorkflowId, limit: limit);
        return jobs
            .OrderByDescending(j => j.CreatedAt)
            .Select(j => new JobSummary
            {
                JobId       = j.JobId,
                RunId       = ExtractRunId(j.ExecutionContextJson),
                State       = j.State.ToString(),
                WorkflowVersion = j.WorkflowVersion,
                PendingApprovalNodeId = j.PendingApprovalNodeId,
                PendingArmNodeId      = j.PendingArmNodeId,
                CreatedAt   = j.CreatedAt,
                StartedAt   = j.StartedAt,
                CompletedAt = j.CompletedAt,
                ErrorMessage= j.ErrorMessage
            }).ToList();
    }

    /// <summary>Returns the most recent job that is still active (Running, AwaitingApproval, AwaitingArm, Pending).</summary>
    public async Task<JobSummary?> GetActiveRunAsync()
    {
        // Only the 50 newest jobs are scanned, so an active job older than those is not returned.
        // States are matched as the strings produced by the JobState enum's ToString, so these
        // literals must equal the member names exactly.
        var jobs = await GetRecentJobsAsync(50);
        return jobs.FirstOrDefault(j =>
            j.State is "Running" or "AwaitingApproval" or "AwaitingArm" or "Pending");
    }

    // ── Step results ──────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<StepResultEntry>> GetStepResultsAsync(string jobId)
    {
        // A missing job and a job with blank step results both give an empty list, the same as a
        // job that ran no steps.
        var job = await _jobs.GetAsync(jobId);
        if (job == null) return Array.Empty<StepResultEntry>();

        if (string.IsNullOrWhiteSpace(job.StepResults))
            return Array.Empty<StepResultEntry>();

        try
        {
            // Output is typed as object, so System.Text.Json reads it as a JsonElement, which is
            // written back out as a JSON string. The label falls back from name to id to empty. A
            // null status becomes "Unknown", and a JSON literal null for the whole array gives an
            // empty list.
            var raws = JsonSerializer.Deserialize<List<StepResultRaw>>(job.StepResults, _jsonOpts);
            return raws?.Select(r => new StepResultEntry
            {
                NodeId    = r.NodeId ?? string.Empty,
                NodeLabel = r.NodeName ?? r.NodeId ?? string.Empty,
                Status    = r.Status ?? "Unknown",
                Output    = r.Output != null ? JsonSerializer.Serialize(r.Output, _jsonOpts) : null,
                Error     = r.Error,
                DurationMs= r.DurationMs
            }).ToList() ?? new List<StepResultEntry>();
        }
        catch (Exception ex)
        {
            // Malformed step JSON is logged only at debug level, and the caller sees an empty list
            // rather than an error.
            _log.LogDebug(ex, "[Dashboard] Failed to parse step results for job {JobId}.", job.JobId);
            return Array.Empty<StepResultEntry>();
        }
    }

    // ── Run controls ──────────────────────────────────────────────────────────

    /// <summary>
    /// Manually trigger a workflow run in the background. Throws when the agent is
    /// paused. Returns the RunId if the run finishes within 200 ms; otherwise returns
    /// "(starting…)" and the dashboard polling picks up the run once its job row is written.
    /// </summary>
    public async Task<string> TriggerManualRunAsync(
        bool dryRun,
        int? workflowId = null,
        CancellationToken ct = default)
    {
        // Unlike the other controls, which return messages, this one throws, and it does so before
        // any workflow is resolved or parsed.
        if (_gate.IsPaused)
            throw new InvalidOperationException("Agent is paused. Resume before starting a run.");

        // A workflowId that is not in the bundle falls back to the default manifest without any
        // error.
        var wf = ResolveWorkflow(workflowId);
        _log.LogInformation("[Dashboard] Manual run triggered for '{Name}'. DryRun={DryRun}",
            wf.WorkflowName, dryRun);

        // Decrypt secrets and parse graph for the selected workflow's execution environment.
        var graphJson = _secrets.DecryptSecrets(wf.GraphJson);
        // Order matters: secrets are decrypted first, then the dashboard config adjusts the graph,
        // then the engine parses it. Id and name are then overwritten from the manifest, whatever
        // the graph JSON contained.
        graphJson = _dashboardConfig.PrepareGraphForExecution(wf.WorkflowId, graphJson);
        var workflow  = _engine.ParseWorkflow(graphJson);
        workflow.WorkflowId = wf.WorkflowId;
        workflow.Name = wf.WorkflowName;

        // Build policy from the manifest cap; Planning mode for dry runs.
        ExecutionPolicy policy;
        try
        {
            // A JSON literal null yields a default policy via the null-coalescing fallback. A
            // parse exception, including one thrown for a null string, also falls back to defaults
            // but logs a warning.
            policy = JsonSerializer.Deserialize<ExecutionPolicy>(
                _manifest.ExecutionPolicyJson, _jsonOpts) ?? new ExecutionPolicy();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[Dashboard] Corrupt ExecutionPolicy JSON; using defaults.");
            policy = new ExecutionPolicy();
        }

        // A dry run changes only Mode to Planning; every other field of the manifest policy is
        // kept.
        if (dryRun)
            policy.Mode = ExecutionMode.Planning;

        // Source lets the engine and later readers tell manual dry runs from real manual runs, and
        // TriggeredAt records the UTC time of the request.
        var triggerPayload = new
        {
            Source      = dryRun ? "ManualDryRun" : "Manual",
            TriggeredAt = DateTime.UtcNow
        };

        // Fire-and-forget: the engine persists the run to its job row; polling picks it up.
        // We briefly wait for the run so we can return its RunId; if the engine takes
        // longer than 200 ms we return a placeholder and let the dashboard poll.
        var runIdTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The background run uses CancellationToken.None, so it is not tied to the caller's token
        // and keeps going after this method returns. The completion source runs continuations
        // asynchronously, so the waiting caller does not resume on the engine's thread.
        _ = Task.Run(async () =>
        {
            try
            {
                var ctx = await _engine.RunAsync(workflow, triggerPayload, policy, ct: CancellationToken.None);
                // The RunId is only set once RunAsync returns, so it is available only if the run
                // finishes or stops at a checkpoint.
                runIdTcs.TrySetResult(ctx.RunId);
                _log.LogInformation(
                    "[Dashboard] Manual run completed. RunId={RunId} State={State}",
                    ctx.RunId, ctx.State);
            }
            catch (Exception ex)
            {
                // If the run throws, the completion source becomes faulted. A caller still inside
                // the 200 ms window reaches the general catch below and also gets the placeholder.
                runIdTcs.TrySetException(ex);
                _log.LogError(ex, "[Dashboard] Manual run failed.");
            }
        }, CancellationToken.None);

        try
        {
            // Wait up to 200ms for the engine to complete and return the RunId.
            using var shortCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
            // For example, if the engine takes 5 seconds, WaitAsync is cancelled at 200 ms and
            // "(starting…)" is returned. The run then carries on, and its RunId appears only in
            // the completion log and the job row.
            return await runIdTcs.Task.WaitAsync(shortCts.Token);
        }
        catch (OperationCanceledException ex)
        {
            _log.LogDebug(ex, "[Dashboard] Manual run ID not ready within 200ms.");
            return "(starting…)";
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[Dashboard] Manual run ID wait failed.");
            return "(starting…)";
        }
    }

    /// <summary>
    /// Cancel an active run by job ID. Validates the job is in a cancellable state,
    /// sets State = Cancelled, and stamps CompletedAt.
    /// </summary>
    public async Task<string> CancelRunAsync(string jobId)
    {
        // Returns an empty string on success and a message otherwise. The cancellation is recorded
        // by updating the stored job row through the store.
        var job = await _jobs.GetAsync(jobId);
        if (job == null)
            return "Job not found.";

        // Only these four states count as terminal. Pending, Running and the awaiting states can
        // all be cancelled.
        if (job.State is JobState.Completed or JobState.Failed or JobState.Rejected or JobState.Cancelled)
            return $"Job is already in a terminal state ({job.State}) and cannot be cancelled.";

        job.State        = JobState.Cancelled;
        job.ErrorMessage = "Cancelled by operator via runtime dashboard.";
        job.CompletedAt  = DateTime.UtcNow;
        await _jobs.UpdateAsync(job);

        _log.LogWarning("[Dashboard] Job {JobId} cancelled by operator.", jobId);
        return string.Empty;
    }

    // ── Run control: approve / arm ───────────────────────────────────────────

    /// <summary>
    /// Approve a run that is paused at an approval checkpoint: passes the operator
    /// and comment to <see cref="IExecutionEngine.ResumeAsync"/> in the background.
    /// It then continues the run, which stops in <c>AwaitingArm</c> for a follow-up
    /// <see cref="ArmRunAsync"/> call when the node requires arming.
    ///
    /// Returns empty on success, or a human-readable failure message.
    /// </summary>
    public async Task<string> ApproveRunAsync(string runId, string operatorId, string? comment = null)
    {
        // Cheap input checks run before any store access.
        if (string.IsNullOrWhiteSpace(operatorId))
            return "Operator name is required for approval.";

        // On failure the loader returns null-forgiven placeholders, so job and ctx are
        // dereferenced only after error has been confirmed null.
        var (job, ctx, error) = await TryLoadRunContextAsync(runId);
        if (error != null) return error;

        // Both the job row state and the deserialized context state must say AwaitingApproval; a
        // mismatch between them is refused rather than resolved.
        if (job!.State != JobState.AwaitingApproval)
            return $"Run is not awaiting approval (current state: {job.State}).";

        if (ctx!.State != WorkflowRunState.AwaitingApproval)
            return $"Run is in state '{ctx.State}'. Approval is only valid for AwaitingApproval runs.";

        var nodeId = ctx.PendingApprovalNodeId;
        if (string.IsNullOrEmpty(nodeId))
            return $"Run '{runId}' has no pending approval node.";

        // A node that already has an operator approval on the audit log cannot be approved again.
        var alreadyApproved = ctx.AuditLog.Any(e =>
            e.NodeId == nodeId && e.Action == "Approved"
            && !string.IsNullOrEmpty(e.OperatorId));
        // Only audit entries that carry an operator id count as prior approvals for this node.
        if (alreadyApproved)
            return $"Node '{nodeId}' has already been approved for run '{runId}'.";

        // The workflow is parsed here, before the background task starts. A decrypt or parse
        // failure therefore throws to the caller instead of only being logged.
        var wf = ResolveWorkflow(job.WorkflowId);
        var workflow = ParseWorkflow(wf);
        var trimmedOperator = operatorId.Trim();
        // A blank comment is replaced with fixed text, so the engine always receives a non-empty
        // comment.
        var trimmedComment  = string.IsNullOrWhiteSpace(comment)
            ? "Approved via runtime dashboard."
            : comment.Trim();

        _log.LogInformation(
            "[Dashboard] Run {RunId} approved by '{Operator}' via dashboard.",
            runId, trimmedOperator);

        // Fire-and-forget: ResumeAsync runs the rest of the executable path.
        _ = Task.Run(async () =>
        {
            try
            {
                // ResumeAsync must finish before ContinueAsync drives the run on. Errors from
                // either call are only logged, because the caller has already been given an empty
                // string.
                await _engine.ResumeAsync(runId, nodeId,
                    trimmedOperator, trimmedComment, "Operator", CancellationToken.None);

                // Continue to the next safe checkpoint (the arm gate of a node that
                // requires arming) or completion transition automatically.
                var effective = await _engine.ContinueAsync(
                    workflow, runId, CancellationToken.None);

                _log.LogInformation(
                    "[Dashboard] Run {RunId} approved. Final state: {State}",
                    runId, effective.State);
            }
            catch (Exception ex)
            {
                _log.LogError(ex,
                    "[Dashboard] Approval of run {RunId} failed.", runId);
            }
        }, CancellationToken.None);

        return string.Empty;
    }

    /// <summary>
    /// Arm a previously approved run: the arming operator must differ from the
    /// approver. Passes the operator and the typed confirmation text to
    /// <see cref="IExecutionEngine.ResumeAsync"/> and continues the run in the background.
    /// </summary>
    public async Task<string> ArmRunAsync(string runId, string operatorId, string confirmationText)
    {
        // Both inputs are required before the run is loaded.
        if (string.IsNullOrWhiteSpace(operatorId))
            return "Operator name is required for arm.";
        if (string.IsNullOrWhiteSpace(confirmationText))
            return "Confirmation text is required for arm.";

        var (job, ctx, error) = await TryLoadRunContextAsync(runId);
        if (error != null) return error;

        if (job!.State != JobState.AwaitingArm)
            return $"Run is not awaiting arm (current state: {job.State}).";

        if (ctx!.State != WorkflowRunState.AwaitingArm)
            return $"Run is in state '{ctx.State}'. Arm is only valid for AwaitingArm runs.";

        var nodeId = ctx.PendingArmNodeId;
        if (string.IsNullOrEmpty(nodeId))
            return $"Run '{runId}' has no pending arm node.";

        // ArmedNodeIds stops the same node from being armed twice within one run.
        if (ctx.ArmedNodeIds.Contains(nodeId))
            return $"Node '{nodeId}' has already been armed for run '{runId}'.";

        var trimmedOperator = operatorId.Trim();

        // Two-person rule (server side): the arming operator must differ from the
        // approver. We check the audit log for the most recent Approved action on
        // the same node and reject if the operator names match.
        var approvedAudit = ctx.AuditLog.LastOrDefault(e =>
            e.NodeId == nodeId && e.Action == "Approved"
            && !string.IsNullOrEmpty(e.OperatorId));
        // LastOrDefault takes the most recent approval of this node. The match ignores case after
        // trimming, so "ops1" as approver and " OPS1 " as armer is refused. If there is no
        // approval entry with an operator, this check does not block arming.
        if (approvedAudit is not null
            && approvedAudit.OperatorId!.Equals(trimmedOperator, StringComparison.OrdinalIgnoreCase))
        {
            return $"Node '{nodeId}' was approved by '{approvedAudit.OperatorId}'. " +
                   $"A different operator must arm it (two-person rule).";
        }

        var wf = ResolveWorkflow(job.WorkflowId);
        var workflow = ParseWorkflow(wf);

        // The trimmed confirmation goes to ResumeAsync in the comment position. Its content is not
        // checked here beyond being non-blank.
        var confirmText = confirmationText.Trim();

        _log.LogInformation(
            "[Dashboard] Run {RunId} armed by '{Operator}' via dashboard.",
            runId, trimmedOperator);

        // Fire-and-forget: resume with the confirmation text, then continue the run.
        _ = Task.Run(async () =>
        {
            try
            {
                await _engine.ResumeAsync(runId, nodeId,
                    trimmedOperator, confirmText, "Operator", CancellationToken.None);

                var effective = await _engine.ContinueAsync(
                    workflow, runId, CancellationToken.None);

                _log.LogInformation(
                    "[Dashboard] Run {RunId} armed. Final state: {State}",
                    runId, effective.State);
            }
            catch (Exception ex)
            {
                _log.LogError(ex,
                    "[Dashboard] Arm of run {RunId} failed.", runId);
            }
        }, CancellationToken.None);

        return string.Empty;
    }

    /// <summary>
    /// Loads the Job + ExecutionContext for a RunId. Returns a non-null error
    /// string if the run cannot be found, has no execution context, or the
    /// context JSON cannot be deserialized.
    /// </summary>
    private async Task<(Job Job, ExecutionContext Ctx, string? Error)> TryLoadRunContextAsync(string runId)
    {
        // Looks up by run id, not job id. The three failure cases each return their own message
        // and leave ctx as a null-forgiven placeholder.
        var job = await _jobs.GetByRunIdAsync(runId);
        if (job is null)
            return (null!, null!, "Run '" + runId + "' not found.");

        if (string.IsNullOrEmpty(job.ExecutionContextJson))
            return (job, null!, "Run '" + runId + "' has no execution context.");

        try
        {
            // Uses the same case-insensitive options, so the context can be stored with either
            // camelCase or PascalCase keys.
            var ctx = System.Text.Json.JsonSerializer.Deserialize<ExecutionContext>(
                job.ExecutionContextJson, _jsonOpts);
            if (ctx is null)
                return (job, null!, "Run '" + runId + "' has a null execution context.");
            return (job, ctx, null);
        }
        catch (Exception ex)
        {
            _log.LogError(ex,
                "[Dashboard] Failed to read execution context for run {RunId}.", runId);
            // The exception message is included in the returned string, so it reaches the
            // dashboard user.
            return (job, null!, "Failed to read run context: " + ex.Message);
        }
    }

    /// <summary>Decrypt + parse a manifest graph, applying dashboard config grants.</summary>
    private WorkflowDefinition ParseWorkflow(RuntimeManifest wf)
    {
        // Same decrypt, prepare and parse order as TriggerManualRunAsync, with the engine's id and
        // name replaced by the manifest's values.
        var graphJson = _secrets.DecryptSecrets(wf.GraphJson);
        graphJson = _dashboardConfig.PrepareGraphForExecution(wf.WorkflowId, graphJson);
        var workflow = _engine.ParseWorkflow(graphJson);
        workflow.WorkflowId = wf.WorkflowId;
        workflow.Name = wf.WorkflowName;
        return workflow;
    }

    // ── Logs ──────────────────────────────────────────────────────────────────

    public IReadOnlyList<string> GetRecentLogLines(int count = 200)
    {
        try
        {
            // Only today's log file is read; when none resolves, an empty list is returned.
            var file = RuntimeLogPaths.ResolveTodayLogPath(_logDir);
            if (file is null) return Array.Empty<string>();

            // Use FileShare.ReadWrite so Serilog can continue writing while we tail.
            using var fs = new FileStream(
                file,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);
            using var reader = new StreamReader(fs, System.Text.Encoding.UTF8);

            var lines = new List<string>();
            // The whole file is read into memory and only the tail is kept. For example, with
            // 1,000 lines and count 200, GetRange(800, 200) returns the last 200. A negative count
            // makes GetRange throw, which is caught and gives an empty list.
            while (reader.ReadLine() is { } line)
                lines.Add(line);

            return lines.Count <= count ? lines : lines.GetRange(lines.Count - count, count);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[Dashboard] Failed to read log file from {Dir}.", _logDir);
            return Array.Empty<string>();
        }
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private RuntimeManifest ResolveWorkflow(int? workflowId)
    {
        // A null id and an id not found in the bundle both resolve to the default manifest.
        if (workflowId is null) return _manifest;
        return _bundle.Workflows.FirstOrDefault(w => w.WorkflowId == workflowId.Value)
               ?? _manifest;
    }

    private static string? ExtractRunId(string? ctxJson)
    {
        if (string.IsNullOrWhiteSpace(ctxJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(ctxJson);
            // JsonDocument property lookup is case-sensitive, so "runId" is tried first and then
            // "RunId". If neither exists, the result is null.
            return doc.RootElement.TryGetProperty("runId", out var p)
                 ? p.GetString()
                 : doc.RootElement.TryGetProperty("RunId", out var p2)
                     ? p2.GetString()
                     : null;
        }
        catch (JsonException ex)
        {
            NullLogger.Instance.LogDebug(ex, "[Dashboard] Execution context JSON missing runId.");
            return null;
        }
    }
    /// <summary>
    /// Read-only view of one workflow's export metadata, filled from a manifest by GetWorkflowInfo
    /// and GetBundleOverview.
    /// </summary>
    public sealed class WorkflowInfo
{
    public int WorkflowId { get; init; }
    public string WorkflowName { get; init; } = string.Empty;
    public DateTime ExportedAt { get; init; }
    public string ExportedBy { get; init; } = string.Empty;
    public bool HasSchedule { get; init; }
    public bool HasTrigger { get; init; }
    public string TriggerType { get; init; } = string.Empty;
    public string SchemaVersion { get; init; } = string.Empty;
}

/// <summary>
/// Schedule view with enums already converted to strings. TimeZone defaults to "UTC" when not set.
/// </summary>
public sealed class ScheduleInfo
{
    public int WorkflowId { get; init; }
    public bool IsEnabled { get; init; }
    public string ScheduleType { get; init; } = string.Empty;
    public DateTime StartDateTimeUtc { get; init; }
    public string TimeZone { get; init; } = "UTC";
    public string? CronExpression { get; init; }
    public DateTime? LastRunAt { get; init; }
    public DateTime? NextRunAt { get; init; }
    public string MissedRunPolicy { get; init; } = string.Empty;
    public string? LastRunResult { get; init; }
}

/// <summary>
/// Job history row whose State holds a JobState name, which GetActiveRunAsync matches as a string.
/// RunId is null when the context JSON is missing or has no run id.
/// </summary>
public sealed class JobSummary
{
    public string JobId { get; init; } = string.Empty;
    public string? RunId { get; init; }
    public string State { get; init; } = string.Empty;
    public int WorkflowVersion { get; init; }
    public string? PendingApprovalNodeId { get; init; }
    public string? PendingArmNodeId { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Display form of one step result, where Output is JSON text rather than an object.
/// </summary>
public sealed class StepResultEntry
{
    public string NodeId    { get; init; } = string.Empty;
    public string NodeLabel { get; init; } = string.Empty;
    public string Status    { get; init; } = string.Empty;
    public string? Output   { get; init; }
    public string? Error    { get; init; }
    public long DurationMs  { get; init; }
}

/// <summary>
/// Binding shape for the stored step results array. Output stays untyped so any JSON value can be
/// read and re-serialized.
/// </summary>
private sealed class StepResultRaw
{
    public string? NodeId { get; set; }
    public string? NodeName { get; set; }
    public string? Status { get; set; }
    public object? Output { get; set; }
    public string? Error { get; set; }
    public long DurationMs { get; set; }
}

/// <summary>
/// Bundle-level summary. WorkflowCount is taken from the same list that fills Workflows.
/// </summary>
public sealed class BundleOverview
{
    public string BundleId { get; init; } = string.Empty;
    public string BundleName { get; init; } = string.Empty;
    public bool IsMultiWorkflow { get; init; }
    public DateTime ExportedAt { get; init; }
    public string SchemaVersion { get; init; } = string.Empty;
    public int WorkflowCount { get; init; }
    public List<WorkflowInfo> Workflows { get; init; } = new();
}
}
