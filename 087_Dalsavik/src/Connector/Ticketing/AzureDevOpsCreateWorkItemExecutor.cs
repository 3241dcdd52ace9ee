/*
 * Creates an Azure DevOps work item from a workflow node. Settings are resolved against the node
 * input and global variables, and the required ones are checked. In Test execution mode a fixed
 * simulated result is returned without any network call. Otherwise a JSON Patch body that sets the
 * title and description is posted to the work item endpoint, and the id and web link are read from
 * the response. HTTP error statuses and any thrown exception, including a timeout or malformed
 * JSON, become failed step outcomes.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Ticketing;

public sealed class AzureDevOpsCreateWorkItemExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ticketing";
    public override string CapabilityId => "azureDevOpsCreateWorkItem";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);
        var organization   = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("organization")?.ToString(), input, ctx, ct);
        var project        = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("project")?.ToString(), input, ctx, ct);
        var pat            = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("personalAccessToken")?.ToString(), input, ctx, ct);
        // The work item type is taken literally from settings and is not resolved through global
        // variables. When it is missing, "Task" is used.
        var workItemType   = s.GetValueOrDefault("workItemType")?.ToString() ?? "Task";
        var title          = (await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("title")?.ToString(), input, ctx, ct))!;
        var description    = (await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("description")?.ToString(), input, ctx, ct)) ?? "";
        // A missing or non-numeric timeoutMs falls back to 15000 ms.
        var timeoutMs      = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15000;

        if (string.IsNullOrWhiteSpace(organization) || string.IsNullOrWhiteSpace(project))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Organization and project are required.");
        if (string.IsNullOrWhiteSpace(pat))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Azure DevOps personal access token is required.");
        if (string.IsNullOrWhiteSpace(title))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Work item title is required.");

        // Validation runs before this check, so a test run still reports missing settings. The
        // simulated id 12345 and its URL are fixed values.
        if (ctx.ExecutionMode == ExecutionMode.Test)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                workItemId = 12345,
                workItemUrl = $"https://dev.azure.com/{organization}/{project}/_workitems/edit/12345",
                title,
                type = workItemType,
                testMode = true,
                simulated = true
            });

        var apiBaseUrl = s.GetValueOrDefault("apiBaseUrl")?.ToString()?.TrimEnd('/') is { Length: > 0 } ab ? ab : "https://dev.azure.com";
        // The literal dollar sign before the type is part of the path. For organization "org1",
        // project "My Proj" and type "Task", this gives
        // ".../org1/My%20Proj/_apis/wit/workitems/$Task?api-version=7.0".
        var endpoint = $"{apiBaseUrl}/{Uri.EscapeDataString(organization)}/{Uri.EscapeDataString(project)}/_apis/wit/workitems/${Uri.EscapeDataString(workItemType)}?api-version=7.0";
        // Both operations are always sent, so a missing description is written as an empty string
        // rather than being left out.
        var operations = new object[]
        {
            new { op = "add", path = "/fields/System.Title", value = title },
            new { op = "add", path = "/fields/System.Description", value = description }
        };

        try
        {
            using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false)
                { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            // The Basic credentials use an empty user name with the token as the password: a colon
            // followed by the token, base64-encoded.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($":{pat}")));
            using var content = new StringContent(JsonSerializer.Serialize(operations), Encoding.UTF8, "application/json-patch+json");
            using var resp = await http.PostAsync(endpoint, content, ct);
            var responseText = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, responseText, HttpUserMessage(resp.StatusCode, "create the Azure DevOps work item"));

            var parsed = JsonSerializer.Deserialize<JsonElement>(responseText);
            // A response without "id" yields 0. An id that is not an integer throws and is
            // reported through the catch below.
            var workItemId = parsed.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
            // The web link comes from _links.html.href. Without it, a URL is built on the public
            // host, even if apiBaseUrl was overridden.
            var workItemUrl = parsed.TryGetProperty("_links", out var links) && links.TryGetProperty("html", out var html) && html.TryGetProperty("href", out var href)
                ? href.GetString() ?? ""
                : $"https://dev.azure.com/{organization}/{project}/_workitems/edit/{workItemId}";
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                workItemId,
                workItemUrl,
                title,
                type = workItemType,
                success = true
            });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to create the Azure DevOps work item. Check organization, project, PAT, and work item type.", ex, LogLevel.Warning);
        }
    }
}
