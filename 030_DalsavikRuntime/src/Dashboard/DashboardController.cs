/*
 * Serves the runtime's web dashboard: HTML pages for overview, activity, logs, approvals, display,
 * settings, connections and schedule, plus JSON endpoints under api/. Data comes from the injected
 * runtime services and, for business approvals, from the ApprovalStore singleton. Each page action
 * first calls ApplyDashboardPageContext so the view gets the current user and permission flags,
 * then builds its own view model. Run, dry-run, approval decisions and settings saves are gated by
 * DenyUnlessOperator; cancel, approve and arm go through DenyDashboardActionUnlessAuthorized,
 * which falls back to an action token when login is off; schedule and JSON writes check roles
 * inline. Form posts report their outcome through TempData ControlError or ControlSuccess and then
 * redirect, while JSON endpoints return status codes directly.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Core.Dashboard;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;
using Dalsavik.Connector.Discovery;
using Dalsavik.Connector.Business.Approval;
using Dalsavik.Connectors.Business.Approval;
using Dalsavik.Runtime.Security;

namespace Dalsavik.Runtime.Dashboard;

/// <summary>
/// An empty route prefix roots every action template at the site root, so "settings" serves
/// /settings and "api/jobs" serves /api/jobs.
/// </summary>
[Route("")]
public sealed class DashboardController : Controller
{
    private readonly RuntimeDashboardService _dashboard;
    private readonly RuntimeManifest _manifest;
    private readonly RuntimeBundleManifest _bundle;
    private readonly DisplayConfigStore _displayConfig;
    private readonly LicenseStatus _licenseStatus;
    /// <summary>
    /// Token-based authorization, consulted only when dashboard login is disabled.
    /// </summary>
    private readonly RuntimeDashboardActionAuth _actionAuth;
    private readonly RuntimeDashboardAuthService _auth;
    /// <summary>
    /// Enabled decides whether access is judged by signed-in user roles or by the action token.
    /// </summary>
    private readonly RuntimeDashboardAuthConfig _authConfig;
    private readonly RuntimeDashboardConfigService _agentConfig;
    private readonly RuntimeDashboardScheduleService _scheduleService;
    /// <summary>
    /// Together with _heartbeat, decides whether the pages show the agent as paired or as needing a
    /// cloud link.
    /// </summary>
    private readonly AgentSessionStore _agentSessions;
    private readonly AgentHeartbeatConfig _heartbeat;
    private readonly WorkflowComponentOrdering _componentOrdering;
    private readonly INodeRegistry _nodeRegistry;
    private readonly RuntimeConnectionsService _connections;
    /// <summary>
    /// Merges the schema's field groups with the workflow's configurable steps, so steps without
    /// settings fields are still listed.
    /// </summary>
    private readonly WorkflowSettingsCatalogBuilder _settingsCatalog;
    /// <summary>
    /// Source of the device health rollup shown on the overview page.
    /// </summary>
    private readonly IDeviceInstanceRegistry _devices;

    public DashboardController(
        RuntimeDashboardService dashboard,
        RuntimeManifest manifest,
        RuntimeBundleManifest bundle,
        DisplayConfigStore displayConfig,
        LicenseStatus licenseStatus,
        RuntimeDashboardActionAuth actionAuth,
        RuntimeDashboardAuthService auth,
        RuntimeDashboardAuthConfig authConfig,
        RuntimeDashboardConfigService agentConfig,
        RuntimeDashboardScheduleService scheduleService,
        AgentSessionStore agentSessions,
        AgentHeartbeatConfig heartbeat,
        WorkflowComponentOrdering componentOrdering,
        INodeRegistry nodeRegistry,
        RuntimeConnectionsService connections,
        WorkflowSettingsCatalogBuilder settingsCatalog,
        IDeviceInstanceRegistry devices)
    {
        // Dependencies are stored exactly as resolved; none is replaced after construction, so the
        // controller keeps no per-request state in fields.
        _dashboard = dashboard;
        _manifest = manifest;
        _bundle = bundle;
        _displayConfig = displayConfig;
        _licenseStatus = licenseStatus;
        _actionAuth = actionAuth;
        _auth = auth;
        _authConfig = authConfig;
        _agentConfig = agentConfig;
        _scheduleService = scheduleService;
        _agentSessions = agentSessions;
        _heartbeat = heartbeat;
        _componentOrdering = componentOrdering;
        _nodeRegistry = nodeRegistry;
        _connections = connections;
        _settingsCatalog = settingsCatalog;
        _devices = devices;
    }

    /// <summary>
    /// Fills the ViewBag flags that every page action needs, and is called at the start of each one
    /// before its view model is built.
    /// </summary>
    private void ApplyDashboardPageContext()
    {
        // Runs before the access checks below, so anything it sets on the request is in place when
        // CanPerformActions evaluates it.
        _actionAuth.TrySetCookieFromQuery(HttpContext);
        var user = RuntimeDashboardAccess.CurrentUser(HttpContext);
        ViewBag.DashboardUser = user;
        ViewBag.DashboardAuthEnabled = _authConfig.Enabled;
        ViewBag.CanPerformActions = RuntimeDashboardAccess.CanPerformActions(HttpContext, _authConfig, _actionAuth);
        ViewBag.CanManageSchedule = RuntimeDashboardAccess.CanManageSchedule(HttpContext, _authConfig);
        // The token prompt applies only when a token exists and login is off; with login on, roles
        // take the place of the token.
        ViewBag.DashboardActionTokenRequired = _actionAuth.IsTokenConfigured && !_authConfig.Enabled;
        // AgentPaired and NeedsCloudLink exclude each other, and both are false when the heartbeat
        // is disabled.
        ViewBag.AgentPaired = _heartbeat.IsEnabled && _agentSessions.HasSession;
        ViewBag.NeedsCloudLink = _heartbeat.IsEnabled && !_agentSessions.HasSession;
        ViewBag.MonitoringEnabled = _heartbeat.IsEnabled;
        // The display name is preferred and the user id is the fallback; PairedAs stays unset when
        // there is no session.
        if (_agentSessions.HasSession)
            ViewBag.PairedAs = _agentSessions.Current?.DisplayName ?? _agentSessions.Current?.UserId;
    }

    /// <summary>
    /// A null result means the action may proceed, and a non-null result is a redirect to Index
    /// carrying an error message. When login is disabled everyone passes, and no action token is
    /// checked here, unlike DenyDashboardActionUnlessAuthorized.
    /// </summary>
    private IActionResult? DenyUnlessOperator()
    {
        if (!_authConfig.Enabled)
            return null;
        if (!RuntimeDashboardAccess.HasMinimumRole(HttpContext, UserRole.Operator))
        {
            TempData["ControlError"] = "Operator role or higher is required for this action.";
            return RedirectToAction(nameof(Index));
        }
        return null;
    }

    /// <summary>
    /// Two modes. With login enabled, only the role counts (Operator or above). With login
    /// disabled, the request must satisfy _actionAuth.IsAuthorized. Failure in either mode
    /// redirects to Index with a message telling the user what would grant access.
    /// </summary>
    private IActionResult? DenyDashboardActionUnlessAuthorized()
    {
        if (_authConfig.Enabled)
        {
            if (!RuntimeDashboardAccess.HasMinimumRole(HttpContext, UserRole.Operator))
            {
                TempData["ControlError"] =
                    "Sign in with an Operator, Supervisor, or Admin account to approve or cancel runs.";
                return RedirectToAction(nameof(Index));
            }
            return null;
        }

        // Reached only when login is disabled, so the token check never overrides a role decision.
        if (_actionAuth.IsAuthorized(HttpContext))
            return null;

        TempData["ControlError"] =
            "Dashboard action token required for remote approve/arm. Open the dashboard once with ?accessToken=<token>, use localhost, or enable dashboard login at export.";
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Bound to both "/" and "/dashboard".
    /// </summary>
    [HttpGet("")]
    [HttpGet("dashboard")]
    public async Task<IActionResult> Index()
    {
        ApplyDashboardPageContext();

        ViewBag.License = _licenseStatus;
        ViewBag.HasAgentSettings = _agentConfig.HasConfigurableFields;

        // The (possibly externally-authored) workflow's own steps are
        // tracked too, not just settings.json — same merged-ordered catalog
        // the Settings tab's step picker uses.
        var settingsComponents = _settingsCatalog.MergeWithConfigurableSteps(
            _agentConfig.GetMergedSchema().Fields
                .GroupBy(f => f.NodeId)
                .Select(g => new SettingsComponentGroup
                {
                    NodeId = g.Key,
                    FieldCount = g.Count()
                })
                .ToList());
        // Counts the merged catalog, not the raw groups. For example, fields A1 and A2 on node A
        // and B1 on node B first form two groups with FieldCount 2 and 1, and merging can then add
        // steps that have no fields.
        ViewBag.SettingsStepCount = settingsComponents.Count;
        ViewBag.SettingsEditableCount = settingsComponents.Count(c => c.HasEditableSettings);

        // The service calls are awaited one after another. NullIfEmpty hands the view null rather
        // than an empty device rollup.
        return View(new DashboardViewModel
        {
            Workflow = _dashboard.GetWorkflowInfo(),
            Schedule = await _dashboard.GetScheduleInfoAsync(),
            RecentJobs = await _dashboard.GetRecentJobsAsync(50),
            ActiveRun = await _dashboard.GetActiveRunAsync(),
            DeviceHealth = DeviceHealthRollup.NullIfEmpty(
                DeviceHealthRollup.FromRegistry(_devices))
        });
    }

    /// <summary>
    /// Shows one job's step results beside the 50 most recent jobs.
    /// </summary>
    [HttpGet("activity")]
    public async Task<IActionResult> Activity(string? jobId)
    {
        ApplyDashboardPageContext();
        var jobs = await _dashboard.GetRecentJobsAsync(50);
        // With no jobId in the query, the first job returned is selected. A jobId that is absent
        // from the 50 listed is still used for the step lookup.
        jobId ??= jobs.FirstOrDefault()?.JobId;
        // A whitespace id survives the ??= above, because it is not null, and then produces an
        // empty step list without calling the service. The same happens when there are no jobs at
        // all.
        IReadOnlyList<RuntimeDashboardService.StepResultEntry> steps = string.IsNullOrWhiteSpace(jobId)
            ? Array.Empty<RuntimeDashboardService.StepResultEntry>()
            : await _dashboard.GetStepResultsAsync(jobId);

        var vm = new ActivityViewModel
        {
            Workflow = _dashboard.GetWorkflowInfo(),
            RecentJobs = jobs,
            SelectedJobId = jobId,
            Steps = steps
        };
        return View(vm);
    }

    [HttpGet("logs")]
    public IActionResult Logs()
    {
        // Asks the service for 300 recent log lines, read at request time.
        ApplyDashboardPageContext();
        var vm = new LogsViewModel
        {
            Workflow = _dashboard.GetWorkflowInfo(),
            LogLines = _dashboard.GetRecentLogLines(300)
        };
        return View(vm);
    }

    /// <summary>
    /// The node value is URL-escaped, so a node named "a&amp;b" becomes "a%26b" and cannot add
    /// extra query parameters to the redirect.
    /// </summary>
    [HttpGet("variables")]
    public IActionResult Variables([FromQuery] string? node)
    {
        // Workflow variables now live under the Settings tab (Values).
        var target = string.IsNullOrWhiteSpace(node)
            ? "/settings?tab=values"
            : $"/settings?tab=values&node={Uri.EscapeDataString(node)}";
        return Redirect(target);
    }

    /// <summary>
    /// The status filter defaults to "pending" when the parameter is omitted.
    /// </summary>
    [HttpGet("approvals")]
    public async Task<IActionResult> Approvals([FromQuery] string? status = "pending")
    {
        ApplyDashboardPageContext();
        // Trimmed and lower-cased, so " Approved " becomes "approved". An explicit empty or blank
        // value becomes "", which is passed to the store and labelled "all" in the view.
        var normalized = string.IsNullOrWhiteSpace(status) ? "" : status.Trim().ToLowerInvariant();
        // At most 100 approvals are requested.
        var approvals = await ApprovalStore.Instance.ListAsync(status: normalized, maxResults: 100);
        var vm = new ApprovalsViewModel
        {
            Workflow = _dashboard.GetWorkflowInfo(),
            Status = normalized.Length == 0 ? "all" : normalized,
            Approvals = approvals
        };
        return View(vm);
    }

    [HttpPost("approvals/decide")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DecideBusinessApproval(
        [FromForm] string? approvalId,
        [FromForm] string? decision,
        [FromForm] string? actingAs,
        [FromForm] string? comments)
    {
        // Only a role check when login is enabled; with login off, any caller reaches the checks
        // below.
        var operatorDeny = DenyUnlessOperator();
        if (operatorDeny != null)
            return operatorDeny;

        if (string.IsNullOrWhiteSpace(approvalId) || string.IsNullOrWhiteSpace(decision))
        {
            TempData["ControlError"] = "Approval ID and decision are required.";
            return RedirectToAction(nameof(Approvals));
        }

        // The signed-in user, if any, builds the decision context, and the label is resolved from
        // the request together with the typed actingAs value.
        var user = RuntimeDashboardAccess.CurrentUser(HttpContext);
        var label = RuntimeDashboardAccess.OperatorLabel(HttpContext, actingAs);
        if (string.IsNullOrWhiteSpace(label))
        {
            TempData["ControlError"] = "Enter your email or name — it must match the designated approver.";
            return RedirectToAction(nameof(Approvals));
        }

        // EnforceMatch is true in both branches. A signed-in user supplies identity and role with
        // Headless false, while an anonymous caller sends only nulls with Headless true.
        var ctx = user != null
            ? new ApproverDecisionContext(
                user.UserId,
                user.Email,
                user.DisplayName,
                user.Role,
                EnforceMatch: true,
                Headless: false)
            : new ApproverDecisionContext(
                null, null, null, null,
                EnforceMatch: true,
                Headless: true);

        try
        {
            // The id and decision are trimmed before the store sees them; comments are passed
            // through untouched.
            var result = await ApprovalStore.Instance.DecideAsync(
                approvalId.Trim(), decision.Trim(), label, comments, ctx);
            // Three outcomes: null means no such request, a result that is not Ok shows its error
            // (or a generic one), and success reports the record's new status.
            if (result == null)
                TempData["ControlError"] = "Approval request not found.";
            else if (!result.Ok)
                TempData["ControlError"] = result.ErrorMessage ?? "Unable to record decision.";
            else
                TempData["ControlSuccess"] = $"Approval {result.Record.Status}.";
        }
        catch (ArgumentException ex)
        {
            TempData["ControlError"] = ex.Message;
        }

        return RedirectToAction(nameof(Approvals));
    }

    [HttpPost("run")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Run()
    {
        // Starting a run needs only the operator gate, with no action-token fallback.
        var operatorDeny = DenyUnlessOperator();
        if (operatorDeny != null)
            return operatorDeny;

        var runId = await _dashboard.TriggerManualRunAsync(dryRun: false);
        // These TempData entries survive the redirect so the next page can report the launch.
        TempData["RunId"] = runId;
        TempData["DryRun"] = false;
        TempData["Launched"] = true;
        return RedirectAfterLaunch(runId);
    }

    [HttpPost("dry-run")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DryRun()
    {
        var operatorDeny = DenyUnlessOperator();
        if (operatorDeny != null)
            return operatorDeny;

        // Same flow as Run, except the run is started with dryRun true and the flag is recorded
        // for the next page.
        var runId = await _dashboard.TriggerManualRunAsync(dryRun: true);
        TempData["RunId"] = runId;
        TempData["DryRun"] = true;
        TempData["Launched"] = true;
        return RedirectAfterLaunch(runId);
    }

    /// <summary>
    /// Opens the Activity tab on the run we just launched.
    /// Falls back to the plain Activity tab when no run id is available.
    /// </summary>
    private IActionResult RedirectAfterLaunch(string? runId)
    {
        // The run id is passed as the Activity page's jobId parameter and escaped, so "run 1"
        // becomes "/activity?jobId=run%201".
        if (!string.IsNullOrWhiteSpace(runId))
            return Redirect("/activity?jobId=" + Uri.EscapeDataString(runId));
        return RedirectToAction(nameof(Activity));
    }

    [HttpPost("cancel")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel([FromForm] string? jobId)
    {
        // Authorization runs before input validation, so an unauthorized caller gets a redirect
        // instead of a 400.
        var denied = DenyDashboardActionUnlessAuthorized();
        if (denied != null)
            return denied;

        // A missing id returns a plain 400 rather than a TempData message and redirect.
        if (string.IsNullOrWhiteSpace(jobId))
            return BadRequest("jobId is required.");
        // The service returns an error string; null or empty means the cancel succeeded.
        var error = await _dashboard.CancelRunAsync(jobId);
        if (!string.IsNullOrEmpty(error))
            TempData["ControlError"] = error;
        else
            TempData["ControlSuccess"] = "Run cancelled.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost("approve")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Approve(
        [FromForm] string? runId,
        [FromForm] string? operatorName,
        [FromForm] string? comment)
    {
        var denied = DenyDashboardActionUnlessAuthorized();
        if (denied != null)
            return denied;

        if (string.IsNullOrWhiteSpace(runId))
            return BadRequest("runId is required.");
        var label = RuntimeDashboardAccess.OperatorLabel(HttpContext, operatorName);
        // A null label becomes an empty string, and the comment may be null.
        var error = await _dashboard.ApproveRunAsync(runId, label ?? string.Empty, comment);
        if (!string.IsNullOrEmpty(error))
            TempData["ControlError"] = error;
        else
            TempData["ControlSuccess"] = "Approval submitted — run resuming.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost("arm")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Arm(
        [FromForm] string? runId,
        [FromForm] string? operatorName,
        [FromForm] string? confirmationText)
    {
        // Arming requires two checks: this general action gate first, then the stricter role check
        // below.
        var denied = DenyDashboardActionUnlessAuthorized();
        if (denied != null)
            return denied;

        // With login enabled, Supervisor is the minimum role; with login off, passing the token
        // gate alone is enough.
        if (_authConfig.Enabled && !RuntimeDashboardAccess.HasMinimumRole(HttpContext, UserRole.Supervisor))
        {
            TempData["ControlError"] = "Supervisor or Admin role is required to arm a dangerous step.";
            return RedirectToAction(nameof(Index));
        }
        if (string.IsNullOrWhiteSpace(runId))
            return BadRequest("runId is required.");
        var label = RuntimeDashboardAccess.OperatorLabel(HttpContext, operatorName);
        // Null operator labels and confirmation text are sent as empty strings.
        var error = await _dashboard.ArmRunAsync(
            runId,
            label ?? string.Empty,
            confirmationText ?? string.Empty);
        if (!string.IsNullOrEmpty(error))
            TempData["ControlError"] = error;
        else
            TempData["ControlSuccess"] = "Arm signal submitted — run resuming.";
        return RedirectToAction(nameof(Index));
    }

    [HttpGet("api/status")]
    public async Task<IActionResult> ApiStatus()
    {
        // Combines workflow, schedule, active run and the latest five jobs in one response.
        var workflow = _dashboard.GetWorkflowInfo();
        var schedule = await _dashboard.GetScheduleInfoAsync();
        var activeRun = await _dashboard.GetActiveRunAsync();
        var latest = await _dashboard.GetRecentJobsAsync(5);

        // Each job is reduced to six fields: ids, state, timestamps and error message.
        return Ok(new
        {
            workflow,
            schedule,
            activeRun,
            latest = latest.Select(j => new { j.JobId, j.RunId, j.State, j.CreatedAt, j.CompletedAt, j.ErrorMessage })
        });
    }

    [HttpGet("api/jobs")]
    public async Task<IActionResult> ApiJobs([FromQuery] int limit = 30)
    {
        // The limit is clamped to between 1 and 100, so 0 becomes 1, 500 becomes 100, and the
        // default stays 30.
        var jobs = await _dashboard.GetRecentJobsAsync(Math.Clamp(limit, 1, 100));
        return Ok(jobs);
    }

    [HttpGet("api/active-run")]
    public async Task<IActionResult> ApiActiveRun()
    {
        var active = await _dashboard.GetActiveRunAsync();
        return Ok(active);
    }

    [HttpGet("api/bundle")]
    public IActionResult ApiBundleOverview() =>
        Ok(_dashboard.GetBundleOverview());

    [HttpGet("api/steps/{jobId}")]
    public async Task<IActionResult> ApiSteps(string jobId)
    {
        // The route's jobId goes to the service unchecked.
        var steps = await _dashboard.GetStepResultsAsync(jobId);
        return Ok(steps);
    }

    [HttpGet("compact")]
    public IActionResult Compact()
    {
        // Sends a 301 so clients move to /display.
        return RedirectPermanent("/display");
    }

    /// <summary>
    /// Shared by every request. Only serialization uses it in this controller, producing camelCase,
    /// indented JSON for the display page.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy       = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented               = true
    };

    /// <summary>
    /// Builds the wall display model with the 10 most recent jobs.
    /// </summary>
    [HttpGet("display")]
    public async Task<IActionResult> Display(CancellationToken ct)
    {
        ApplyDashboardPageContext();
        // The config object is used twice: as the Config model and serialized into ConfigJson.
        var config = _displayConfig.Get();
        return View(new DisplayViewModel
        {
            Workflow      = _dashboard.GetWorkflowInfo(),
            Schedule      = await _dashboard.GetScheduleInfoAsync(),
            RecentJobs    = await _dashboard.GetRecentJobsAsync(10),
            ActiveRun     = await _dashboard.GetActiveRunAsync(),
            Config        = config,
            ConfigJson    = JsonSerializer.Serialize(config, _jsonOpts),
            Variables     = await _dashboard.GetVariablesAsync(ct)
        });
    }

    [HttpGet("api/display-config")]
    public IActionResult GetDisplayConfig() =>
        Ok(_displayConfig.Get());

    [HttpPut("api/display-config")]
    public IActionResult SaveDisplayConfig([FromBody] DisplayConfig config)
    {
        // The role is checked only with login enabled, and that check comes before the body is
        // inspected.
        if (_authConfig.Enabled && !RuntimeDashboardAccess.HasMinimumRole(HttpContext, UserRole.Operator))
            return Unauthorized(new { error = "Operator role required." });
        if (config == null)
            return BadRequest("Invalid config.");
        // More than 20 widgets is rejected outright.
        if (config.Widgets.Count > 20)
            return BadRequest("Maximum 20 widgets allowed.");
        // A negative refresh interval is clamped to 0 instead of being rejected.
        if (config.RefreshSeconds < 0)
            config.RefreshSeconds = 0;

        _displayConfig.Save(config);
        return Ok(new { ok = true });
    }

    [HttpGet("settings")]
    public async Task<IActionResult> Settings(
        [FromQuery] string? component,
        [FromQuery] string? tab,
        [FromQuery] string? node,
        CancellationToken ct)
    {
        ApplyDashboardPageContext();
        ViewData["ActivePage"] = "Settings";
        // Any tab other than "values" (compared case-insensitively), including none, selects
        // "steps".
        var activeTab = string.Equals(tab, "values", StringComparison.OrdinalIgnoreCase) ? "values" : "steps";

        var config = _agentConfig.GetView();
        // The current view's schema fields are grouped by node, one group per step that has
        // fields.
        var components = config.Schema.Fields
            .GroupBy(f => f.NodeId)
            .Select(g =>
            {
                // The group's first field supplies the node's type, label and workflow id for the
                // whole group.
                var first = g.First();
                // Uses the short type name, with the full type kept separately in FullNodeType.
                var shortType         = ShortNodeType(first.NodeType);
                return new SettingsComponentGroup
                {
                    NodeId        = first.NodeId,
                    NodeLabel     = DashboardNodeLabels.StepLabel(_nodeRegistry, first.NodeType, first.NodeLabel),
                    NodeType      = shortType,
                    FullNodeType  = first.NodeType,
                    Category      = DashboardUiLabels.CategoryForNodeType(first.NodeType),
                    FieldCount    = g.Count(),
                    SortIndex     = _componentOrdering.GetSortIndex(first.WorkflowId, first.NodeId)
                };
            })
            .ToList();

        // Tracks the whole (possibly externally-authored) workflow, not just
        // the subset with settings.json values/config-fields.
        IReadOnlyList<SettingsComponentGroup> orderedComponents =
            _settingsCatalog.MergeWithConfigurableSteps(components);

        // An unknown or missing component falls back to the first merged step; with no steps at
        // all, selected is null.
        var selected = orderedComponents.FirstOrDefault(c => c.NodeId == component)?.NodeId
            ?? orderedComponents.FirstOrDefault()?.NodeId;

        VariablesViewModel? storedValues = null;
        // Stored variable values are loaded only on the values tab.
        if (activeTab == "values")
            storedValues = await _dashboard.GetVariablesViewModelAsync(node, ct);

        return View(new SettingsViewModel
        {
            Workflow          = _dashboard.GetWorkflowInfo(),
            Config            = config,
            Components        = orderedComponents,
            SelectedComponent = selected,
            ActiveTab         = activeTab,
            StoredValues      = storedValues
        });
    }

    [HttpGet("connections")]
    public IActionResult Connections()
    {
        ApplyDashboardPageContext();
        ViewData["ActivePage"] = "Connections";
        // The model comes entirely from RuntimeConnectionsService.Build.
        return View(_connections.Build());
    }

    /// <summary>
    /// Keeps the text after the last dot: "Dalsavik.Nodes.HttpRequest" becomes "HttpRequest", a
    /// name without a dot comes back whole, and "A." becomes an empty string.
    /// </summary>
    private static string ShortNodeType(string nodeType)
    {
        var idx = nodeType.LastIndexOf('.');
        return idx >= 0 ? nodeType[(idx + 1)..] : nodeType;
    }

    // ── Schema-driven agent config API ───────────────────────────────────────

    [HttpGet("api/dashboard-config")]
    public IActionResult GetDashboardConfig() => Ok(_agentConfig.GetView());

    /// <summary>
    /// Unlike SaveSettings, this does no merging with effective values; the posted dictionary, or
    /// an empty one if the body is null, goes straight to SaveOverlay.
    /// </summary>
    [HttpPut("api/dashboard-config")]
    public IActionResult SaveDashboardConfig([FromBody] Dictionary<string, string> values)
    {
        if (_authConfig.Enabled && !RuntimeDashboardAccess.HasMinimumRole(HttpContext, UserRole.Operator))
            return Unauthorized(new { error = "Operator role required." });

        var (ok, error) = _agentConfig.SaveOverlay(values ?? new Dictionary<string, string>());
        // The service's error text is returned in a 400 body.
        if (!ok) return BadRequest(new { error });
        return Ok(new { ok = true });
    }

    // Saves the fields posted from the Settings form.
    [HttpPost("settings")]
    [ValidateAntiForgeryToken]
    public IActionResult SaveSettings()
    {
        // On denial the redirect goes to Settings rather than Index, while the error message set
        // by DenyUnlessOperator still shows.
        if (_authConfig.Enabled)
        {
            var deny = DenyUnlessOperator();
            if (deny != null) return RedirectToAction(nameof(Settings));
        }

        // The merged schema decides which form fields are read, and the view supplies the current
        // effective values.
        var merged = _agentConfig.GetMergedSchema();
        var view   = _agentConfig.GetView();

        // Start from the current EFFECTIVE values and overwrite only the
        // fields present in the form. This matters with per-component saving:
        // the form only carries the selected component's fields, so the
        // naive build-from-empty approach would blank every other component
        // on each save. Untouched components keep their existing values.
        var values = new Dictionary<string, string>(view.EffectiveValues, StringComparer.Ordinal);

        // The form's component value; an empty value means every field in the schema is read.
        var formComponent = Request.Form["component"].ToString();

        foreach (var field in merged.Fields)
        {
            // Skip fields belonging to other components when a narrowed save
            // was requested; their existing values above stay untouched.
            if (!string.IsNullOrWhiteSpace(formComponent) && field.NodeId != formComponent) continue;

            // Posted values are stored as strings, and a field posted several times is joined by
            // StringValues into one comma-separated string.
            if (Request.Form.TryGetValue(field.FieldId, out var v))
            {
                values[field.FieldId] = v.ToString();
            }
            else
            {
                // Unchecked HTML checkbox is absent from form post — treat as false.
                var uiType = field.Schema.TryGetValue("uiType", out var ut)
                    ? ut?.ToString()
                    : null;
                if (uiType == "toggle")
                    values[field.FieldId] = "false";
            }
        }

        // Saves the full merged dictionary, not just the fields that were posted.
        var (ok, error) = _agentConfig.SaveOverlay(values);
        if (!ok)
            TempData["ControlError"] = error ?? "Failed to save configuration.";
        else
            TempData["ControlSuccess"] = "Configuration saved. Changes apply on the next run.";

        // Passes the component back so the same step stays selected after saving.
        return RedirectToAction(nameof(Settings), new { component = formComponent });
    }

    // ── Schedule page ────────────────────────────────────────────────────────

    [HttpGet("schedule")]
    public async Task<IActionResult> SchedulePage()
    {
        // Shows the stored schedule, or an unsaved draft when none exists yet.
        ApplyDashboardPageContext();
        ViewData["ActivePage"] = "Schedule";
        var schedule = await _scheduleService.GetAsync();
        var isNew    = schedule == null;
        // The draft is manual, enabled, in UTC, skips missed runs and starts one hour from now; it
        // is not persisted here.
        schedule ??= new WorkflowSchedule
        {
            WorkflowId         = _dashboard.GetWorkflowInfo().WorkflowId,
            IsEnabled          = true,
            ScheduleType       = ScheduleType.Manual,
            StartDateTimeUtc   = DateTime.UtcNow.AddHours(1),
            TimeZone           = "UTC",
            MissedRunPolicy    = MissedRunPolicy.Skip
        };

        // Counts as exported if the service says so or if a stored schedule was found.
        return View("Schedule", new ScheduleViewModel
        {
            Workflow         = _dashboard.GetWorkflowInfo(),
            Schedule         = schedule,
            ScheduleExported = _scheduleService.IsScheduleExported || !isNew,
            IsNew            = isNew
        });
    }

    [HttpGet("api/schedule")]
    public async Task<IActionResult> GetSchedule()
    {
        var schedule = await _scheduleService.GetAsync();
        // Returns a 404 with guidance instead of an empty schedule.
        if (schedule == null)
            return NotFound(new { error = "No schedule configured yet. Create one from the Schedule page." });
        return Ok(RuntimeDashboardScheduleService.ToDto(schedule));
    }

    [HttpPut("api/schedule")]
    public async Task<IActionResult> PutSchedule([FromBody] RuntimeScheduleUpdateRequest req)
    {
        // Uses the same schedule permission as the page flag CanManageSchedule.
        if (!RuntimeDashboardAccess.CanManageSchedule(HttpContext, _authConfig))
            return Unauthorized(new { error = "Supervisor role or higher is required to edit the schedule." });

        var user = RuntimeDashboardAccess.CurrentUser(HttpContext);
        // Records the user id as the editor, or "dashboard" when no one is signed in.
        var (ok, error, item) = await _scheduleService.UpsertAsync(req, updatedBy: user?.UserId ?? "dashboard");
        if (!ok) return BadRequest(new { error });
        // The code relies on item being set whenever ok is true.
        return Ok(RuntimeDashboardScheduleService.ToDto(item!));
    }

    [HttpPut("api/schedule/enabled")]
    public async Task<IActionResult> PutScheduleEnabled([FromBody] ScheduleEnabledRequest req)
    {
        if (!RuntimeDashboardAccess.CanManageSchedule(HttpContext, _authConfig))
            return Unauthorized(new { error = "Supervisor role or higher is required to edit the schedule." });

        var user = RuntimeDashboardAccess.CurrentUser(HttpContext);
        // The response echoes the requested value rather than reading the schedule back.
        var (ok, error) = await _scheduleService.SetEnabledAsync(req.IsEnabled, updatedBy: user?.UserId ?? "dashboard");
        if (!ok) return BadRequest(new { error });
        return Ok(new { isEnabled = req.IsEnabled });
    }

    /// <summary>
    /// isEnabled defaults to false because an unchecked checkbox is absent from the form post.
    /// </summary>
    [HttpPost("schedule")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveSchedule(
        [FromForm] string? scheduleType,
        [FromForm] string? startDateTimeUtc,
        [FromForm] string? timeZone,
        [FromForm] string? cronExpression,
        [FromForm] string? missedRunPolicy,
        [FromForm] bool isEnabled = false)
    {
        // Denial redirects back to the schedule page rather than returning 401 as the JSON
        // endpoints do.
        if (!RuntimeDashboardAccess.CanManageSchedule(HttpContext, _authConfig))
        {
            TempData["ControlError"] = "Supervisor role or higher is required to edit the schedule.";
            return RedirectToAction(nameof(SchedulePage));
        }

        var user = RuntimeDashboardAccess.CurrentUser(HttpContext);
        var req = new RuntimeScheduleUpdateRequest
        {
            ScheduleType = scheduleType,
            StartDateTimeUtc = NormalizeUtcInput(startDateTimeUtc),
            TimeZone = timeZone,
            CronExpression = cronExpression,
            MissedRunPolicy = missedRunPolicy,
            IsEnabled = isEnabled
        };
        var (ok, error, _) = await _scheduleService.UpsertAsync(req, updatedBy: user?.UserId ?? "dashboard");
        if (!ok)
            TempData["ControlError"] = error ?? "Failed to save schedule.";
        else
            TempData["ControlSuccess"] = "Schedule saved. Next run time has been recalculated.";

        return RedirectToAction(nameof(SchedulePage));
    }

    /// <summary>Accepts datetime-local form values and normalizes them to UTC ISO 8601.</summary>
    private static string? NormalizeUtcInput(string? raw)
    {
        // Null, empty or whitespace input is returned unchanged, whitespace included.
        if (string.IsNullOrWhiteSpace(raw)) return raw;
        raw = raw.Trim();

        if (raw.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
            return raw;

        // A value ending in "+02:00" has its sign six characters from the end and is kept as
        // written.
        if (raw.Length >= 6 && (raw[^6] == '+' || raw[^6] == '-'))
            return raw; // explicit offset already present

        // A datetime-local value such as "…T09:30" has no zone, so "Z" is appended and it is
        // treated as UTC.
        return raw + "Z";
    }

    /// <summary>
    /// Exposes the license state under camelCase names, read live from the injected LicenseStatus
    /// on each request.
    /// </summary>
    [HttpGet("api/license")]
    public IActionResult ApiLicense() => Ok(new {
        isValid      = _licenseStatus.IsValid,
        expiresAt    = _licenseStatus.ExpiresAt,
        tier         = _licenseStatus.Tier,
        daysRemaining = _licenseStatus.DaysRemaining,
        isExpiringSoon = _licenseStatus.IsExpiringSoon,
        renewUrl     = _licenseStatus.RenewUrl,
        lastCheckedAt = _licenseStatus.LastCheckedAt
    });
}
