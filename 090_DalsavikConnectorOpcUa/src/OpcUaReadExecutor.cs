/*
 * Maps the opcUa connector's "read" capability to OpcUaClientHelper.ReadAsync, handing over the
 * node, the device and only the context's execution mode, and returns that task without awaiting
 * it.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.OpcUa;

public sealed class OpcUaReadExecutor : CapabilityExecutor
{
    public override string ConnectorId => "opcUa";
    public override string CapabilityId => "read";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct) =>
        OpcUaClientHelper.ReadAsync(this, node, device, ctx.ExecutionMode, ct);
}
