/*
 * Fetches the full node list from a Z-Wave JS UI bridge and returns the parsed JSON body unchanged
 * as the step output. It resolves URL, key and timeout the same way as the single-node read but
 * needs no node ID, so there is no input validation step. Dry-run mode returns an empty nodes
 * array flagged as simulated, without any request.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ZWave;

public sealed class ZWaveGetNodeListExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "zwave";
    public override string CapabilityId => "getNodeList";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s        = node.Settings;
        var apiUrl   = (s.GetValueOrDefault("apiUrl")?.ToString()
                     ?? device.Configuration.GetValueOrDefault("zwaveApiUrl")?.ToString()
                     ?? "http://localhost:8091").TrimEnd('/');
        var apiKey   = s.GetValueOrDefault("apiKey")?.ToString();
        // A missing or non-integer value such as 'fast' gives 5000 ms. The value bounds both the
        // linked token and the HttpClient timeout.
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var _t) ? _t : 5_000;

        Logger.LogDebug(
            "[zwave.getNodeList] Entry — node='{NodeId}' apiUrl='{ApiUrl}' timeout={Timeout}ms",
            node.NodeId, apiUrl, timeoutMs);

        // The linked source is created before the dry-run check, so a dry run still allocates it
        // and disposes it on return.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { nodes = Array.Empty<object>(), isSimulated = true });

        try
        {
            using var http = ZWaveJsClient.Build(apiKey, timeoutMs);
            using var resp = await http.GetAsync($"{apiUrl}/api/nodes", cts.Token);
            var body       = await resp.Content.ReadAsStringAsync(cts.Token);

            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, body,
                    HttpUserMessage(resp.StatusCode, "retrieve the Z-Wave node list"));

            using var doc = System.Text.Json.JsonDocument.Parse(body);
            // The root is cloned before doc is disposed. A success body that fails to parse,
            // including an empty one, is caught by the general handler.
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
