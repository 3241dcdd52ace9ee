/*
 * Saves a Grafana dashboard from JSON text held in the node's settings. Settings are resolved
 * first, then the URL and JSON are checked and the JSON is parsed. Because of that order, a dry
 * run still rejects missing or malformed input before returning without any HTTP call. A live run
 * posts the parsed dashboard, with folderId and overwrite, to api/dashboards/db through a client
 * from GrafanaHttpHelper, which is disposed on every path. It returns Grafana's reply as JSON when
 * it parses, or as the raw body otherwise.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Connectors.Grafana;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Grafana;

public sealed class GrafanaDashboardExecutor : CapabilityExecutor
{
    public override string ConnectorId => "grafana";
    public override string CapabilityId => "grafanaDashboard";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var input = ResolveInput(node, ctx);

        // Each text setting goes through ResolveSettingWithGlobalVariablesAsync with the node
        // input. authMode is read as stored, without resolution, and defaults to "apikey" when
        // absent.
        var url = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("url")?.ToString(), input, ctx, ct);
        var authMode = settings.GetValueOrDefault("authMode")?.ToString() ?? "apikey";
        var apiKey = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("apiKey")?.ToString(), input, ctx, ct);
        var basicUser = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("basicUser")?.ToString(), input, ctx, ct);
        var basicPass = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("basicPass")?.ToString(), input, ctx, ct);
        var dashboardJson = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("dashboardJson")?.ToString(), input, ctx, ct);
        // A missing or non-integer folderId falls back to 0: "7" gives 7, while "abc" or null
        // fails TryParse and gives 0.
        var folderId = int.TryParse(await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("folderId")?.ToString(), input, ctx, ct), out var fid) ? fid : 0;
        // Only the exact string "false" turns overwrite off; a missing setting, "False" or "0" all
        // leave it true.
        var overwrite = settings.GetValueOrDefault("overwrite")?.ToString() != "false";

        if (string.IsNullOrWhiteSpace(url))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Grafana URL is required.");
        }

        if (string.IsNullOrWhiteSpace(dashboardJson))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Dashboard JSON is required.");
        }

        JsonElement dashboardElement;
        try
        {
            // A parse failure ends the step with a user-facing message, and the exception detail
            // goes only to the log.
            dashboardElement = JsonDocument.Parse(dashboardJson).RootElement;
        }
        catch (JsonException ex)
        {
            Logger.LogWarning(ex, "[grafana.grafanaDashboard] Invalid dashboard JSON for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Dashboard JSON is invalid. Check the JSON syntax.");
        }

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { status = "success", mode = "dry-run", folderId, overwrite, postedToGrafana = true });
        }

        // The dashboard is stored as a JsonElement, which JsonSerializer writes as nested JSON
        // rather than as a quoted string, so Grafana receives an object.
        var payload = new Dictionary<string, object>
        {
            ["dashboard"] = dashboardElement,
            ["folderId"] = folderId,
            ["overwrite"] = overwrite
        };

        var http = GrafanaHttpHelper.CreateHttpClient(url, authMode, apiKey, basicUser, basicPass, 10000);
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // This is a relative path, so the request relies on the client built from url carrying
            // the Grafana base address.
            var response = await http.PostAsync("api/dashboards/db", content, ct);
            var responseBody = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
            {
                return FailHttp(node, response.StatusCode, responseBody, HttpUserMessage(response.StatusCode, "save the Grafana dashboard"));
            }

            object? result = null;
            try { result = JsonDocument.Parse(responseBody).RootElement; }
            catch (JsonException ex)
            {
                Logger.LogDebug(ex, "[grafana.grafanaDashboard] Response is not JSON — using raw string.");
                result = responseBody;
            }
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result);
        }
        catch (TaskCanceledException ex)
        {
            // Catches timeouts. A cancellation through ct also raises TaskCanceledException and
            // lands here with the same timed-out message. This catch has to come before the
            // general catch, which would otherwise take it.
            Logger.LogWarning(ex, "[grafana.grafanaDashboard] Request timed out for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Grafana dashboard request timed out.");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[grafana.grafanaDashboard] Request failed for node '{NodeId}'.", node.NodeId);
            return FailUser(node, "Unable to save the Grafana dashboard. Check URL, credentials, and dashboard JSON.", ex, LogLevel.Warning);
        }
        finally
        {
            http.Dispose();
        }
    }
}
