/*
 * Reads one Z-Wave node from a Z-Wave JS UI bridge and returns its JSON as the step output. A
 * blank node ID fails first, and dry-run mode returns a simulated result with a null value and no
 * request. Otherwise a GET runs under a linked timeout, and non-success statuses, cancellations
 * and other errors each map to a failure outcome.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ZWave;

public sealed class ZWaveGetNodeInfoExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "zwave";
    public override string CapabilityId => "getNodeInfo";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s        = node.Settings;
        // The node setting wins over the device's zwaveApiUrl entry, which wins over the default.
        // An empty-string setting is not null, so it still takes precedence. Trimming the slash
        // lets a base ending in '/' join cleanly with /api/nodes.
        var apiUrl   = (s.GetValueOrDefault("apiUrl")?.ToString()
                     ?? device.Configuration.GetValueOrDefault("zwaveApiUrl")?.ToString()
                     ?? "http://localhost:8091").TrimEnd('/');
        var apiKey   = s.GetValueOrDefault("apiKey")?.ToString();
        var zNodeId  = s.GetValueOrDefault("nodeId")?.ToString() ?? string.Empty;
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var _t) ? _t : 5_000;

        Logger.LogDebug(
            "[zwave.getNodeInfo] Entry — node='{NodeId}' zwaveNode={ZWaveNodeId} apiUrl='{ApiUrl}'",
            node.NodeId, zNodeId, apiUrl);

        if (string.IsNullOrWhiteSpace(zNodeId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "nodeId is required.");

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { nodeId = zNodeId, value = (object?)null, isSimulated = true });

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The same limit is also set on the HttpClient. Cancellation by this source, by the
        // HttpClient timeout or by the caller's token all end in the OperationCanceledException
        // handler.
        cts.CancelAfter(timeoutMs);

        try
        {
            using var http = ZWaveJsClient.Build(apiKey, timeoutMs);
            using var resp = await http.GetAsync($"{apiUrl}/api/nodes/{zNodeId}", cts.Token);
            var body       = await resp.Content.ReadAsStringAsync(cts.Token);

            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, body,
                    HttpUserMessage(resp.StatusCode, "retrieve Z-Wave node info"));

            using var doc = System.Text.Json.JsonDocument.Parse(body);
            // Clone copies the root out of the document, so the output stays usable after doc is
            // disposed. A success body that is not JSON throws and is reported by the general
            // handler.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, doc.RootElement.Clone());
        }
        catch (OperationCanceledException)
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"Request timed out after {timeoutMs}ms.");
        }
        catch (Exception ex)
        {
            return FailUser(node,
                "Unable to complete the Z-Wave JS UI request. Check API URL, key, and node settings.",
                ex);
        }
    }
}
