/*
 * Creates a Jira issue for one workflow node. ExecuteAsync resolves settings against the node's
 * input and global variables, and stops with a failed outcome when a required value is blank. In
 * plan mode it returns a dry-run result without any network call. Otherwise it posts the issue
 * payload with basic authentication and returns the parsed response body as output. HTTP errors
 * and thrown exceptions both become failed outcomes.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Microsoft.Extensions.Logging;
using ExecutionCtx = Dalsavik.Core.Engine.ExecutionContext;
using ExecutionMode = Dalsavik.Core.Engine.ExecutionMode;

namespace Dalsavik.Connector.Ticketing;

public sealed class JiraCreateIssueExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ticketing";
    public override string CapabilityId => "jiraCreateIssue";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionCtx ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var input = ResolveInput(node, ctx);

        var baseUrl = (await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("baseUrl")?.ToString(), input, ctx, ct))?.TrimEnd('/');
        var email = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("email")?.ToString(), input, ctx, ct);
        var apiToken = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("apiToken")?.ToString(), input, ctx, ct);
        var project = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("project")?.ToString(), input, ctx, ct);
        var summary = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("summary")?.ToString(), input, ctx, ct);
        var description = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("description")?.ToString(), input, ctx, ct) ?? "";
        // This value is read without variable resolution, and a missing value falls back to
        // "Task", the same default the definition declares.
        var issueType = settings.GetValueOrDefault("issueType")?.ToString() ?? "Task";
        Logger.LogDebug("[jira.createIssue] Entry — node='{NodeId}' project={Project} type={IssueType} summary='{Summary}'",
            node.NodeId, project, issueType, summary);
        // A missing or non-integer value falls back to 15000 ms. Zero or a negative number makes
        // the Timeout setter throw inside the try below, which ends in the generic failure.
        var timeoutMs = int.TryParse(settings.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15000;

        // These checks run before the plan-mode branch, so a dry run also fails on missing
        // settings. The first blank group decides which message is returned.
        if (string.IsNullOrWhiteSpace(baseUrl)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Jira base URL is required.");
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(apiToken)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Jira email and API token are required.");
        if (string.IsNullOrWhiteSpace(project) || string.IsNullOrWhiteSpace(summary)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Project key and summary are required.");

        if (ctx.ExecutionMode == ExecutionMode.Plan)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { project, summary, issueType, dryRun = true });

        var url = $"{baseUrl}/rest/api/3/issue";
        // The description is sent as a document with one paragraph holding one text node. That
        // text node is empty when no description was set.
        var payload = new
        {
            fields = new
            {
                project = new { key = project },
                summary,
                description = new
                {
                    type = "doc",
                    version = 1,
                    content = new[] { new { type = "paragraph", content = new[] { new { type = "text", text = description } } } }
                },
                issuetype = new { name = issueType }
            }
        };

        try
        {
            // disposeHandler: false lets the client be disposed after each call while the shared
            // handler stays open for later calls.
            using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false) { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            // For example, email "a" and token "b" give "a:b", which is encoded as "YTpi".
            var cred = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{email}:{apiToken}"));
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", cred);

            var body = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(url, body, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, text, HttpUserMessage(resp.StatusCode, "create the Jira issue"));

            // A success body that is not valid JSON throws here, and the catch below handles it.
            var json = JsonSerializer.Deserialize<JsonElement>(text);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, json);
        }
        catch (Exception ex)
        {
            // This also catches cancellation through ct, so a cancelled run ends as this failed
            // outcome.
            return FailUser(node, "Unable to create the Jira issue. Check the base URL, credentials, project key, and summary.", ex);
        }
    }
}
