/*
 * Runs the "put" capability. It reads host, port, path, payload text, content type and timeout
 * from the node's settings and requires host and path. In a live run it sends the payload as UTF-8
 * bytes in a CoAP PUT and returns the reply code formatted as class.detail. A dry run reports 2.04
 * without sending anything.
 */
using Dalsavik.Connectors.Coap;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using MeExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Coap;

/// <summary>
/// Sends a CoAP PUT request to a device resource with the specified payload.
/// </summary>
public sealed class CoapPutExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "coap";
    public override string CapabilityId => "put";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance              node,
        DeviceInstance?           device,
        MeExecutionContext        ctx,
        CancellationToken         ct)
    {
        var host        = node.Settings.GetValueOrDefault("host")?.ToString() ?? string.Empty;
        int    port        = int.TryParse(node.Settings.GetValueOrDefault("port")?.ToString(), out var p) ? p : 5683;
        var path        = node.Settings.GetValueOrDefault("path")?.ToString() ?? string.Empty;
        var payloadStr  = node.Settings.GetValueOrDefault("payload")?.ToString() ?? string.Empty;
        var contentType = node.Settings.GetValueOrDefault("contentType")?.ToString() ?? "text/plain";
        // The default timeout here is 5000 ms, matching the put setting's default, against 3000 ms
        // in discover and get.
        int    timeout     = int.TryParse(node.Settings.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 5000;

        if (string.IsNullOrWhiteSpace(host))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "host is required.");
        if (string.IsNullOrWhiteSpace(path))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "path is required.");

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { host, port, path, responseCode = "2.04", payload = payloadStr, dryRun = true });

        // Maps the setting to a Content-Format number. Any value other than the JSON or CBOR
        // strings is sent as 0.
        int cfCode = contentType switch
        {
            "application/json" => 50,
            "application/cbor" => 60,
            _                  => 0   // text/plain
        };

        var bytes = System.Text.Encoding.UTF8.GetBytes(payloadStr);
        var (_, responseCode, error) = await CoapClient.SendAsync(
            host, port, CoapClient.Method.PUT, path, bytes, cfCode, timeout, ct);

        // Failure is judged by the error string. The client sets a non-empty one on every failure
        // path and an empty one on success.
        if (!string.IsNullOrEmpty(error))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, error);

        // Class sits in the top three bits and detail in the low five. For example, 0x44 (68)
        // gives 68 >> 5 = 2 and 68 & 0x1F = 4, printed as "2.04".
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { host, port, path, responseCode = $"{responseCode >> 5}.{responseCode & 0x1F:D2}", payload = payloadStr });
    }
}
