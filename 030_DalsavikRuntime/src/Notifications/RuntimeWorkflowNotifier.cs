using System.Net.Http.Json;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Notifications;

namespace Dalsavik.Runtime.Notifications;

/// <summary>
/// The Runtime has no live hub: run and step events go to the log, and runs that wait on a person
/// (approval, arm, escalation) also go to the approval-alert webhook.
/// </summary>
public sealed class RuntimeWorkflowNotifier(
    RuntimeApprovalAlertService alerts,
    RuntimeManifest manifest,
    ILogger<RuntimeWorkflowNotifier> log) : IWorkflowNotifier
{
    public Task WorkflowStartedAsync(string runId, string workflowName, int totalSteps)
    {
        log.LogInformation("[Run {RunId}] Workflow '{Workflow}' started ({Steps} steps).", runId, workflowName, totalSteps);
        return Task.CompletedTask;
    }

    public Task StepStartedAsync(string runId, string nodeId, string nodeType, string title, int stepIndex, int totalSteps)
    {
        log.LogInformation("[Run {RunId}] Step {Index}/{Total} '{Title}' ({NodeType}) started.", runId, stepIndex, totalSteps, title, nodeType);
        return Task.CompletedTask;
    }

    public Task StepCompletedAsync(string runId, string nodeId, string nodeType, string title, bool success, object? output, string? error, int stepIndex, int totalSteps)
    {
        if (success)
            log.LogInformation("[Run {RunId}] Step {Index}/{Total} '{Title}' completed.", runId, stepIndex, totalSteps, title);
        else
            log.LogWarning("[Run {RunId}] Step {Index}/{Total} '{Title}' failed: {Error}", runId, stepIndex, totalSteps, title, error);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Approval, arm and escalation return the webhook task, so the caller waits for the post; the
    /// other events only log and complete at once.
    /// </summary>
    public Task StepAwaitingApprovalAsync(string runId, int workflowDefinitionId, string nodeId, string nodeTitle)
    {
        log.LogWarning("[Run {RunId}] Step '{Title}' is waiting for approval.", runId, nodeTitle);
        return alerts.SendAsync("Approval needed", $"Workflow '{WorkflowName(workflowDefinitionId)}' is waiting for approval of step '{nodeTitle}' (run {runId}).");
    }

    public Task StepAwaitingArmAsync(string runId, int workflowDefinitionId, string nodeId, string nodeTitle)
    {
        log.LogWarning("[Run {RunId}] Step '{Title}' is waiting to be armed.", runId, nodeTitle);
        return alerts.SendAsync("Arm needed", $"Workflow '{WorkflowName(workflowDefinitionId)}' is waiting for an operator to arm step '{nodeTitle}' (run {runId}).");
    }

    public Task StepAwaitingEventAsync(string runId, string nodeId, string nodeTitle, string eventName)
    {
        log.LogInformation("[Run {RunId}] Step '{Title}' is waiting for event '{Event}'.", runId, nodeTitle, eventName);
        return Task.CompletedTask;
    }

    public Task WorkflowCompletedAsync(string runId, string workflowName, bool success, string? error = null)
    {
        if (success)
            log.LogInformation("[Run {RunId}] Workflow '{Workflow}' completed.", runId, workflowName);
        else
            log.LogWarning("[Run {RunId}] Workflow '{Workflow}' failed: {Error}", runId, workflowName, error);
        return Task.CompletedTask;
    }

    public Task StepApprovedAsync(string runId, string nodeId, string operatorId, bool requiresArm)
    {
        log.LogInformation("[Run {RunId}] Step {NodeId} approved by {Operator}{Arm}.", runId, nodeId, operatorId, requiresArm ? " (arm required)" : "");
        return Task.CompletedTask;
    }

    public Task StepArmedAsync(string runId, string nodeId, string operatorId)
    {
        log.LogInformation("[Run {RunId}] Step {NodeId} armed by {Operator}.", runId, nodeId, operatorId);
        return Task.CompletedTask;
    }

    public Task ApprovalTimeoutEscalatedAsync(EscalationEvent escalation)
    {
        log.LogWarning("[Run {RunId}] Approval of step {NodeId} escalated after {Seconds}s.", escalation.RunId, escalation.NodeId, escalation.ElapsedWaitSeconds);
        return alerts.SendAsync("Approval escalated",
            $"Workflow '{escalation.WorkflowName}' has waited {escalation.ElapsedWaitSeconds}s for approval of step {escalation.NodeId} (run {escalation.RunId}). {escalation.RealWorldEffectSummary}");
    }

    public Task ApprovalTimeoutAbortedAsync(string runId, string nodeId, string abortState)
    {
        log.LogWarning("[Run {RunId}] Approval of step {NodeId} timed out; run {State}.", runId, nodeId, abortState);
        return Task.CompletedTask;
    }

    public Task DeviceHealthChangedAsync(DeviceHealthEvent evt)
    {
        log.LogInformation("[Health] {Device} {Previous} -> {Current}.", evt.DisplayName, evt.PreviousStatus, evt.CurrentStatus);
        return Task.CompletedTask;
    }

    public Task CustomMessageAsync(string runId, string message, string severity = "info")
    {
        log.LogInformation("[Run {RunId}] ({Severity}) {Message}", runId, severity, message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The manifest's own id and any id of zero or less show the manifest's workflow name; other
    /// ids show as a number. With manifest id 7, ids 7 and 0 give its name and 12 gives "#12".
    /// </summary>
    private string WorkflowName(int workflowId) =>
        workflowId == manifest.WorkflowId || workflowId <= 0 ? manifest.WorkflowName : $"#{workflowId}";
}

/// <summary>Posts approval alerts to the configured Teams, Slack or Discord webhook.</summary>
public sealed class RuntimeApprovalAlertService(
    RuntimeApprovalAlertConfig config,
    IHttpClientFactory httpFactory,
    ILogger<RuntimeApprovalAlertService> log)
{
    public async Task SendAsync(string title, string message)
    {
        // When alerts are disabled or the webhook URL is blank, every alert silently does nothing.
        if (!config.Enabled || string.IsNullOrWhiteSpace(config.WebhookUrl)) return;

        // With no public dashboard URL no link is added; otherwise the URL follows on its own line
        // with a trailing slash.
        var link = string.IsNullOrWhiteSpace(config.PublicDashboardUrl) ? "" : $"\n{config.PublicDashboardUrl}/";
        var text = $"{title}: {message}{link}";
        // The platform match is exact and case-sensitive: only "slack" and "discord" pick their
        // shapes, and any other value gets the title/text card. Slack and Discord carry the title
        // inside the text, while the card keeps it in its own field.
        object body = config.WebhookPlatform switch
        {
            "slack" => new { text },
            "discord" => new { content = text },
            _ => new { title, text = message + link },
        };
        try
        {
            using var resp = await httpFactory.CreateClient().PostAsJsonAsync(config.WebhookUrl, body);
            // A non-success status is only logged; the caller never sees it.
            if (!resp.IsSuccessStatusCode)
                log.LogWarning("[ApprovalAlerts] Webhook answered HTTP {Status}.", (int)resp.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only request errors and cancellations, timeouts included, are swallowed; any other
            // exception reaches the awaiting notifier method.
            log.LogWarning(ex, "[ApprovalAlerts] Webhook post failed.");
        }
    }
}
