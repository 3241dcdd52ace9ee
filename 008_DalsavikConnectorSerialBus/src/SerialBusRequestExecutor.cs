/*
 * Runs the serial request capability by passing the node, the context and the resolved pipeline
 * input to SerialBusClientHelper.ExecuteAsync. The device argument is not used, and no legacy
 * interface is passed.
 */
namespace Dalsavik.Connector.SerialBus;

using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

public sealed class SerialBusRequestExecutor : CapabilityExecutor
{
    public override string ConnectorId => "serialBus";
    public override string CapabilityId => "request";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        ExecutionContext ctx,
        CancellationToken ct)
        => SerialBusClientHelper.ExecuteAsync(this, node, ctx, ct, null, ResolveInput(node, ctx));
}
