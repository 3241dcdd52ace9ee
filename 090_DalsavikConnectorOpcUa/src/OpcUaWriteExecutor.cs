/*
 * Maps the "write" capability to OpcUaClientHelper.WriteAsync, which, unlike read, receives the
 * whole execution context as well as its execution mode; the helper's task is returned unawaited.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.OpcUa;

public sealed class OpcUaWriteExecutor : CapabilityExecutor
{
    public override string ConnectorId => "opcUa";
    public override string CapabilityId => "write";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct) =>
        OpcUaClientHelper.WriteAsync(this, node, device, ctx.ExecutionMode, ctx, ct);
}
