/*
 * Pushes one metric sample as a single text line in Prometheus style: the name, an optional label
 * set, the value and a millisecond timestamp. Settings are resolved against the step input and
 * global variables, and the URL, metric name and value are checked. Dry-run then returns the
 * resolved values without sending anything. BuildLabelsString turns a JSON object of labels into
 * the braced label list, and GrafanaHttpHelper supplies the authorized client.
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

namespace Dalsavik.Connectors.Grafana;

public sealed class GrafanaPushMetricsExecutor : CapabilityExecutor
{
    public override string ConnectorId => "grafana";
    public override string CapabilityId => "grafanaPushMetrics";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);
        
        var url = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("url")?.ToString(), input, ctx, ct);
        var authMode = s.GetValueOrDefault("authMode")?.ToString() ?? "apikey";
        var apiKey = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("apiKey")?.ToString(), input, ctx, ct);
        var basicUser = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("basicUser")?.ToString(), input, ctx, ct);
        var basicPass = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("basicPass")?.ToString(), input, ctx, ct);
        // A null endpoint falls back to the default path; the value, with or without a leading
        // slash, is relative to the client's base address and keeps its path.
        var endpoint = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("endpoint")?.ToString(), input, ctx, ct) ?? "/api/v1/push";
        
        var metricName = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("metricName")?.ToString(), input, ctx, ct);
        var value = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("value")?.ToString(), input, ctx, ct);
        // Unresolved labels default to the JSON text {}, which BuildLabelsString turns into no
        // label set at all.
        var labelsRaw = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("labels")?.ToString(), input, ctx, ct) ?? "{}";

        if (string.IsNullOrWhiteSpace(url))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Grafana URL is required.");

        if (string.IsNullOrWhiteSpace(metricName))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Metric name is required.");

        // The value stays a string and is inserted verbatim into the line, so it is not checked to
        // be numeric here.
        if (string.IsNullOrWhiteSpace(value))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Metric value is required.");

        // Dry-run mode
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { MetricName = metricName, Value = value, Labels = labelsRaw, DryRun = true });
        }

        // Build Prometheus line format
        var labelsStr = BuildLabelsString(labelsRaw);
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // With metric name cpu, labels {"host":"a"} and value 0.5, the line is cpu{host="a"} 0.5,
        // followed by the timestamp and a newline.
        var metricLine = $"{metricName}{labelsStr} {value} {timestamp}\n";

        using var http = GrafanaHttpHelper.CreateHttpClient(url, authMode, apiKey, basicUser, basicPass, timeoutMs: 10000);

        try
        {
            var content = new StringContent(metricLine, System.Text.Encoding.UTF8, "text/plain");
            var response = await http.PostAsync(endpoint.TrimStart('/'), content, ct);
            var responseBody = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
                return FailHttp(node, response.StatusCode, responseBody,
                    HttpUserMessage(response.StatusCode, "push metrics to Grafana"));

            // The success output echoes the raw labels JSON, the timestamp sent and the numeric
            // HTTP status. The response body is not included.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                MetricName = metricName,
                Value = value,
                Labels = labelsRaw,
                Timestamp = timestamp,
                HttpStatus = (int)response.StatusCode
            });
        }
        catch (TaskCanceledException ex)
        {
            // HttpClient raises its timeout as a TaskCanceledException, which is why that case
            // gets its own timeout message.
            Logger.LogWarning(ex, "[grafana.grafanaPushMetrics] Request timed out for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Grafana push metrics request timed out.");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[grafana.grafanaPushMetrics] Request failed for node '{NodeId}'.", node.NodeId);
            return FailUser(node, "Unable to push metrics to Grafana. Check URL, credentials, and metric settings.", ex);
        }
    }

    /// <summary>
    /// Returns an empty string for invalid JSON, a non-object root or an empty object, so the
    /// metric line then has no braces. Each property becomes name="text of the value", so
    /// {"env":"prod","n":3} gives {env="prod",n="3"}, and a nested value contributes its raw JSON
    /// text.
    /// </summary>
    private string BuildLabelsString(string labelsJson)
    {
        try
        {
            var doc = System.Text.Json.JsonDocument.Parse(labelsJson);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                return string.Empty;

            var labels = new System.Collections.Generic.List<string>();
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                labels.Add($"{prop.Name}=\"{prop.Value}\"");
            }
            return labels.Count > 0 ? "{" + string.Join(",", labels) + "}" : string.Empty;
        }
        catch (JsonException ex)
        {
            Logger.LogDebug(ex, "[grafana.grafanaPushMetrics] Labels JSON parse failed — using empty labels.");
            return string.Empty;
        }
    }
}
