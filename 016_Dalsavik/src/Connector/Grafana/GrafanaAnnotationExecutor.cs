/*
 * Creates a Grafana annotation as one workflow step. It resolves the node's settings against the
 * step input and global variables, checks that a URL and text are present, and then either returns
 * a dry-run result or POSTs a JSON annotation. GrafanaHttpHelper supplies the client with the base
 * address and authorization already set. Failures come back as a StepOutcome rather than being
 * thrown, whether they are HTTP errors, timeouts or other exceptions.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;

using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Connectors.Grafana;

using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsavik.Connector.Grafana;

public sealed class GrafanaAnnotationExecutor : CapabilityExecutor
{
    public override string ConnectorId => "grafana";
    public override string CapabilityId => "grafanaAnnotation";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);
        
        var url = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("url")?.ToString(), input, ctx, ct);
        // The auth mode is read raw, without variable resolution. A missing value falls back to
        // apikey, and the helper treats any mode other than basic as bearer-token auth.
        var authMode = s.GetValueOrDefault("authMode")?.ToString() ?? "apikey";
        var apiKey = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("apiKey")?.ToString(), input, ctx, ct);
        var basicUser = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("basicUser")?.ToString(), input, ctx, ct);
        var basicPass = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("basicPass")?.ToString(), input, ctx, ct);
        var dashboardUid = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("dashboardUid")?.ToString(), input, ctx, ct);
        var panelIdStr = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("panelId")?.ToString(), input, ctx, ct);
        // A panel id that does not parse as an int, such as abc or a blank value, becomes null and
        // is left out of the payload, while 7 becomes 7.
        var panelId = int.TryParse(panelIdStr, out var panelIdInt) ? (int?)panelIdInt : null;
        var text = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("text")?.ToString(), input, ctx, ct);
        var tags = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("tags")?.ToString(), input, ctx, ct);

        if (string.IsNullOrWhiteSpace(url))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Grafana URL is required.");

        if (string.IsNullOrWhiteSpace(text))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Annotation text is required.");

        // Dry-run mode
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            // Dry-run returns here, before any client is built or request sent, and echoes the
            // resolved values with a placeholder id of 0.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { Id = 0, Message = "Annotation created (dry-run)", DashboardUID = dashboardUid, Text = text, DryRun = true });
        }

        // Tags are a comma-separated list: "deploy, prod,,api" yields deploy, prod and api,
        // because each entry is trimmed and empty entries are dropped.
        var tagsArray = string.IsNullOrWhiteSpace(tags) ? Array.Empty<string>() : tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var payload = new System.Collections.Generic.Dictionary<string, object?>
        {
            ["text"] = text,
            ["tags"] = tagsArray
        };

        if (!string.IsNullOrWhiteSpace(dashboardUid))
            payload["dashboardUID"] = dashboardUid;
            
        if (panelId.HasValue)
            payload["panelId"] = panelId.Value;

        // Grafana uses time in milliseconds
        payload["time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        payload["timeEnd"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); // Region annotation (0 length)

        // The client has a 10-second timeout and is disposed when the method ends, while the
        // shared handler it wraps stays alive.
        using var http = GrafanaHttpHelper.CreateHttpClient(url, authMode, apiKey, basicUser, basicPass, timeoutMs: 10000);

        try
        {
            var content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
            // The path has no leading slash, so it is appended to the base address and keeps any
            // path prefix in the configured URL.
            var response = await http.PostAsync("api/annotations", content, ct);
            var responseBody = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
                return FailHttp(node, response.StatusCode, responseBody,
                    HttpUserMessage(response.StatusCode, "create the Grafana annotation"));

            object? parsedResponse = null;
            // A JSON body becomes the step output as its root element. A body that is not JSON,
            // including an empty one, is passed on as the raw string.
            try { parsedResponse = System.Text.Json.JsonDocument.Parse(responseBody).RootElement; }
            catch (System.Text.Json.JsonException ex)
            {
                Logger.LogDebug(ex, "[grafana.grafanaAnnotation] Response is not JSON — using raw string.");
                parsedResponse = responseBody;
            }

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, parsedResponse);
        }
        catch (TaskCanceledException ex)
        {
            // HttpClient signals its timeout as a TaskCanceledException, so that case gets its own
            // message. Any other exception becomes a generic user-facing failure with the
            // exception attached.
            Logger.LogWarning(ex, "[grafana.grafanaAnnotation] Request timed out for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Grafana annotation request timed out.");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[grafana.grafanaAnnotation] Request failed for node '{NodeId}'.", node.NodeId);
            return FailUser(node, "Unable to create the Grafana annotation. Check URL, credentials, and annotation settings.", ex);
        }
    }
}
