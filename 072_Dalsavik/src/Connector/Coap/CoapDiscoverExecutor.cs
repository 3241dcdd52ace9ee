using Dalsavik.Connectors.Coap;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using MeExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Coap;

/// <summary>
/// Discovers CoAP resources by fetching /.well-known/core and returns
/// the Link-Format descriptor as output.
/// </summary>
public sealed class CoapDiscoverExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "coap";
    public override string CapabilityId => "discover";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance              node,
        DeviceInstance?           device,
        MeExecutionContext        ctx,
        CancellationToken         ct)
    {
        var host = node.Settings.GetValueOrDefault("host")?.ToString() ?? string.Empty;
        // A missing or non-numeric port or timeout falls back to the default instead of failing
        // the step.
        int    port    = int.TryParse(node.Settings.GetValueOrDefault("port")?.ToString(), out var p) ? p : 5683;
        int    timeout = int.TryParse(node.Settings.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 3000;

        if (string.IsNullOrWhiteSpace(host))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "host is required.");

        // Dry run comes after host validation, so a missing host fails even in dry run. Nothing is
        // resolved or sent.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { host, port, linkFormat = string.Empty, resources = Array.Empty<string>(), dryRun = true });

        var (payload, _, error) = await CoapClient.SendAsync(
            host, port, CoapClient.Method.GET, "/.well-known/core", timeoutMs: timeout, ct: ct);

        // A null payload means a timeout, too short a reply, or a 4.x/5.x code, and error then
        // holds the reason.
        if (payload is null)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, error);

        // Resources are returned in CoRE Link Format: <uri>,<uri>,...
        var linkFormat = System.Text.Encoding.UTF8.GetString(payload);
        // Attributes after ';' are dropped and the angle brackets trimmed:
        // "</a>;rt=x" becomes "/a". An empty payload yields one empty entry.
        var resources  = linkFormat.Split(',')
            .Select(r => r.Split(';')[0].Trim().Trim('<', '>'))
            .ToArray();

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { host, port, linkFormat, resources });
    }
}
