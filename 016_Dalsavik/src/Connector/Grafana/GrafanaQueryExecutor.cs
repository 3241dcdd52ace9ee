/*
 * Runs one query against a Grafana datasource through api/ds/query and returns the reply. The URL,
 * datasource UID and query text must be non-blank after resolution. A dry run stops after those
 * checks and echoes the inputs with an empty results array. A live run builds a single-query
 * payload and posts it with a client from GrafanaHttpHelper that is disposed in finally. It
 * returns the parsed JSON or, when the body does not parse, the raw text.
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

public sealed class GrafanaQueryExecutor : CapabilityExecutor
{
    public override string ConnectorId => "grafana";
    public override string CapabilityId => "grafanaQuery";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var input = ResolveInput(node, ctx);

        var url = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("url")?.ToString(), input, ctx, ct);
        var authMode = settings.GetValueOrDefault("authMode")?.ToString() ?? "apikey";
        var apiKey = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("apiKey")?.ToString(), input, ctx, ct);
        var basicUser = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("basicUser")?.ToString(), input, ctx, ct);
        var basicPass = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("basicPass")?.ToString(), input, ctx, ct);
        var datasourceUid = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("datasourceUid")?.ToString(), input, ctx, ct);
        var query = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("query")?.ToString(), input, ctx, ct);
        // The ?? fallback applies only when resolution yields null; an empty string is kept and
        // sent as is.
        var from = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("from")?.ToString(), input, ctx, ct) ?? "now-1h";
        var to = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("to")?.ToString(), input, ctx, ct) ?? "now";

        if (string.IsNullOrWhiteSpace(url))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Grafana URL is required.");
        }

        if (string.IsNullOrWhiteSpace(datasourceUid))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Datasource UID is required.");
        }

        if (string.IsNullOrWhiteSpace(query))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Query is required.");
        }

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { datasourceUid, query, from, to, results = Array.Empty<object>(), postedToGrafana = true });
        }

        // Anonymous property names are serialized as written, so the body has queries, from and to
        // at the top level. from and to are relative time strings such as "now-1h".
        var payload = new
        {
            queries = new[]
            {
                new Dictionary<string, object?>
                {
                    // The datasource is referenced by UID as a nested object. The same query text
                    // goes under both expr and rawSql, so one setting can feed a datasource that
                    // reads either field. refId "A" names the lone query.
                    ["datasource"] = new { uid = datasourceUid },
                    ["expr"] = query,
                    ["rawSql"] = query,
                    ["refId"] = "A"
                }
            },
            from,
            to
        };

        var http = GrafanaHttpHelper.CreateHttpClient(url, authMode, apiKey, basicUser, basicPass, 10000);
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await http.PostAsync("api/ds/query", content, ct);
            var responseBody = await response.Content.ReadAsStringAsync(ct);

            // A non-success status keeps the body for FailHttp and pairs it with a message naming
            // the failed action.
            if (!response.IsSuccessStatusCode)
            {
                return FailHttp(node, response.StatusCode, responseBody, HttpUserMessage(response.StatusCode, "query Grafana"));
            }

            object? result = null;
            // JsonDocument.Parse accepts any JSON value, so an array, number or quoted-string body
            // is returned as a JsonElement too. Only text that is not JSON at all falls back to
            // the raw string.
            try { result = JsonDocument.Parse(responseBody).RootElement; }
            catch (JsonException ex)
            {
                Logger.LogDebug(ex, "[grafana.grafanaQuery] Response is not JSON — using raw string.");
                result = responseBody;
            }
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result);
        }
        catch (TaskCanceledException ex)
        {
            // Timeouts and cancellation through ct both surface as TaskCanceledException and get
            // the timed-out message. Any other exception gets a generic message pointing at the
            // URL, credentials and datasource settings.
            Logger.LogWarning(ex, "[grafana.grafanaQuery] Request timed out for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Grafana query request timed out.");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[grafana.grafanaQuery] Request failed for node '{NodeId}'.", node.NodeId);
            return FailUser(node, "Unable to complete the Grafana query. Check URL, credentials, and datasource settings.", ex, LogLevel.Warning);
        }
        finally
        {
            http.Dispose();
        }
    }
}
