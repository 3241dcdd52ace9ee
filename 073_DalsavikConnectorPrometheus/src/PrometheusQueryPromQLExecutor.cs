/*
 * Runs one PromQL instant query against a Prometheus server for a workflow node and returns the
 * API's result as step output. Node settings are read and checked first, and build mode returns an
 * empty placeholder vector without any network call. Otherwise a GET goes to the query endpoint,
 * and the response is checked in order: HTTP status, then the Prometheus "status" field, then
 * data.resultType and data.result are extracted. Timeouts and other exceptions become failed
 * outcomes instead of being thrown.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Prometheus;

public sealed class PrometheusQueryPromQLExecutor : CapabilityExecutor
{
    public override string ConnectorId => "prometheus";

    public override string CapabilityId => "queryPromQL";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var baseUrl = PrometheusHttpHelper.S(node, "serverUrl", "").TrimEnd('/');
        var query = PrometheusHttpHelper.S(node, "query", "");

        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return Fail(node, "Prometheus base URL is required.");
        }

        if (string.IsNullOrWhiteSpace(query))
        {
            return Fail(node, "PromQL query is required.");
        }

        var timeoutMs = PrometheusHttpHelper.TimeoutMs(node, "timeoutMs", 10000);

        // Build mode skips the request and returns an empty vector with the same fields as a real
        // result, flagged with buildMode.
        if (ctx.ExecutionMode == ExecutionMode.Build)
        {
            return Ok(node, new
            {
                ok = true,
                resultType = "vector",
                result = Array.Empty<object>(),
                query,
                buildMode = true
            });
        }

        // The query is percent-encoded so PromQL syntax survives the query string. For example,
        // up{job="api"} becomes up%7Bjob%3D%22api%22%7D.
        var url = $"{baseUrl}/api/v1/query?query={Uri.EscapeDataString(query)}";
        using var http = PrometheusHttpHelper.CreateClient(timeoutMs);
        PrometheusHttpHelper.AcceptJson(http);

        try
        {
            using var response = await http.GetAsync(url, ct);
            var raw = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
            {
                Logger.LogWarning(
                    "[prometheus.queryPromQL] PromQL HTTP request failed for node '{NodeId}' with status {StatusCode}.",
                    node.NodeId, (int)response.StatusCode);
                return FailHttp(node, response.StatusCode, raw,
                    HttpUserMessage(response.StatusCode, "run the PromQL query"));
            }

            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // A 2xx response can still carry a Prometheus-level error. Status must be exactly
            // "success"; otherwise the "error" field, or the whole body if that field is absent,
            // becomes the technical detail.
            if (!root.TryGetProperty("status", out var status) || status.GetString() != "success")
            {
                var err = root.TryGetProperty("error", out var errProp)
                    ? errProp.GetString()
                    : raw;
                Logger.LogWarning(
                    "[prometheus.queryPromQL] Prometheus API returned error for node '{NodeId}': {Error}",
                    node.NodeId, err);
                return FailUser(node, "Prometheus rejected the query. Check the PromQL expression and server configuration.",
                    level: LogLevel.Warning, technicalDetail: err);
            }

            // GetProperty throws if "data" is missing, and JsonDocument.Parse throws on a non-JSON
            // body. Both land in the general catch below.
            var data = root.GetProperty("data");
            var resultType = data.TryGetProperty("resultType", out var rt) ? rt.GetString() : null;
            // Deserializing to object yields a standalone JsonElement, so the result stays usable
            // after doc is disposed.
            var result = data.TryGetProperty("result", out var res)
                ? JsonSerializer.Deserialize<object>(res.GetRawText())
                : null;

            return Ok(node, new
            {
                ok = true,
                resultType,
                result,
                query
            });
        }
        catch (TaskCanceledException ex)
        {
            // This is caught before the general handler so that a client timeout gets its own
            // message.
            Logger.LogWarning(ex, "[prometheus.queryPromQL] Query timed out for node '{NodeId}'.", node.NodeId);
            return Fail(node, "PromQL query timed out.");
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to run the PromQL query. Check the server URL and query.", ex, LogLevel.Warning);
        }
    }

    private static StepOutcome Ok(NodeInstance n, object output) =>
        StepOutcome.Ok(n.NodeId, n.NodeType, n.Label, output);

    private static StepOutcome Fail(NodeInstance n, string msg) =>
        StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg);
}
