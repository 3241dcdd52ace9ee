/*
 * Creates a Grafana dashboard snapshot as one workflow step and reports the result as a step
 * outcome. Settings are resolved against global variables and the step input, and URL and
 * dashboard UID are required. The step then fetches the dashboard model and posts it back to the
 * snapshot endpoint, and a dry run stops before any request. HTTP errors, timeouts and other
 * exceptions each become a failed outcome rather than propagating.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Connectors.Grafana;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Grafana;

public sealed class GrafanaSnapshotExecutor : CapabilityExecutor
{
    public override string ConnectorId => "grafana";
    public override string CapabilityId => "grafanaSnapshot";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);

        var url = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("url")?.ToString(), input, ctx, ct);
        var authMode = s.GetValueOrDefault("authMode")?.ToString() ?? "apikey";
        var apiKey = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("apiKey")?.ToString(), input, ctx, ct);
        var basicUser = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("basicUser")?.ToString(), input, ctx, ct);
        var basicPass = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("basicPass")?.ToString(), input, ctx, ct);
        var dashboardUid = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("dashboardUid")?.ToString(), input, ctx, ct);
        // The fallback applies only when resolution yields null, so an empty resolved name is kept
        // as is.
        var name = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("name")?.ToString(), input, ctx, ct) ?? "Snapshot";
        var expiresStr = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("expires")?.ToString(), input, ctx, ct);
        // A missing or non-numeric value such as "abc" falls back to 3600, while "0" parses and is
        // sent as 0.
        var expires = int.TryParse(expiresStr, out var expVal) ? expVal : 3600;

        if (string.IsNullOrWhiteSpace(url))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Grafana URL is required.");
        if (string.IsNullOrWhiteSpace(dashboardUid))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Dashboard UID is required.");

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { url = url + "/dashboard/snapshot/dry-run", dashboardUid, name, expires, dryRun = true });

        using var http = GrafanaHttpHelper.CreateHttpClient(url, authMode, apiKey, basicUser, basicPass, 10_000);
        try
        {
            // First we have to fetch the dashboard model for the /api/snapshots save call
            var dashResp = await http.GetAsync($"api/dashboards/uid/{dashboardUid}", ct);
            // The body is read before the status check so that the failure path can pass it to
            // FailHttp.
            var dashJson = await dashResp.Content.ReadAsStringAsync(ct);
            if (!dashResp.IsSuccessStatusCode)
            {
                return FailHttp(node, dashResp.StatusCode, dashJson,
                    HttpUserMessage(dashResp.StatusCode, "fetch the Grafana dashboard"));
            }

            // Invalid JSON or a missing "dashboard" property throws here and is handled by the
            // general catch below.
            var dashInner = JsonDocument.Parse(dashJson).RootElement.GetProperty("dashboard");

            // The fetched dashboard element is embedded unchanged, alongside the resolved name and
            // expiry.
            var body = new StringContent(
                JsonSerializer.Serialize(new { dashboard = dashInner, name, expires }),
                Encoding.UTF8, "application/json");
            var response = await http.PostAsync("api/snapshots", body, ct);
            var content = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
            {
                return FailHttp(node, response.StatusCode, content,
                    HttpUserMessage(response.StatusCode, "create the Grafana snapshot"));
            }

            object? result = null;
            // A successful reply that is not JSON is still treated as success, and the raw text
            // becomes the result.
            try { result = JsonDocument.Parse(content).RootElement; }
            catch (JsonException ex)
            {
                Logger.LogDebug(ex, "[grafana.grafanaSnapshot] Response is not JSON — using raw string.");
                result = content;
            }
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result);
        }
        catch (TaskCanceledException ex)
        {
            Logger.LogWarning(ex, "[grafana.grafanaSnapshot] Request timed out for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Grafana snapshot request timed out.");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[grafana.grafanaSnapshot] Request failed for node '{NodeId}'.", node.NodeId);
            return FailUser(node,
                "Unable to create the Grafana snapshot. Check URL, credentials, and dashboard UID.",
                ex);
        }
    }
}
