/*
 * Runs the "get" capability. It reads host, port, path and timeout from the node's settings and
 * requires host and path. Unless the run is a dry run, it sends a CoAP GET through
 * CoapClient.SendAsync and returns the reply payload decoded as UTF-8 text.
 */
using Dalsavik.Connectors.Coap;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using MeExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Coap;

/// <summary>
/// Sends a CoAP GET request to a device resource and returns the payload.
/// </summary>
public sealed class CoapGetExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "coap";
    public override string CapabilityId => "get";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance              node,
        DeviceInstance?           device,
        MeExecutionContext        ctx,
        CancellationToken         ct)
    {
        var host    = node.Settings.GetValueOrDefault("host")?.ToString() ?? string.Empty;
        // A missing or non-numeric port falls back to 5683, so "abc" gives 5683 and "5684" gives
        // 5684.
        int    port    = int.TryParse(node.Settings.GetValueOrDefault("port")?.ToString(), out var p) ? p : 5683;
        var path    = node.Settings.GetValueOrDefault("path")?.ToString() ?? string.Empty;
        int    timeout = int.TryParse(node.Settings.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 3000;

        if (string.IsNullOrWhiteSpace(host))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "host is required.");
        if (string.IsNullOrWhiteSpace(path))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "path is required.");

        // A dry run returns after validation without touching the network, with an empty value and
        // dryRun = true.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { host, port, path, value = string.Empty, dryRun = true });

        var (payload, _, error) = await CoapClient.SendAsync(
            host, port, CoapClient.Method.GET, path, timeoutMs: timeout, ct: ct);

        // The client returns null for timeouts, resets, 4.xx/5.xx codes and short replies, with
        // its error text as the failure message. A success reply without a payload gives an empty
        // array, so it reaches Ok with value "".
        if (payload is null)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, error);

        var value = System.Text.Encoding.UTF8.GetString(payload);
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { host, port, path, value });
    }
}
