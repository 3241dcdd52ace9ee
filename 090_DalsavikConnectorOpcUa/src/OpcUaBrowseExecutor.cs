/*
 * Exposes the OPC UA "browse" capability to the connector framework by passing the node, device,
 * execution mode and cancellation token straight to OpcUaClientHelper.BrowseAsync.
 */
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.OpcUa;

public sealed class OpcUaBrowseExecutor : CapabilityExecutor
{
    public override string ConnectorId => "opcUa";
    public override string CapabilityId => "browse";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        ExecutionContext ctx,
        CancellationToken ct) =>
        OpcUaClientHelper.BrowseAsync(this, node, device, ctx.ExecutionMode, ct);
}
